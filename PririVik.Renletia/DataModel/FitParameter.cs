/*
 * Persists one fit parameter: its type, a reference to the fitted entity, input and output values,
 * fixed and overridden flags, and a variance. Input, output and variance start as NaN, so an unset
 * value can be told apart from a real zero.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;


  /// <summary>
  /// The class mapping is given schema version 2, the highest constant declared here;
  /// Schema_0__InitialSchema is declared alongside it.
  /// </summary>
  [RenletiaClassMapping(TableName, Schema_2__VarianceIsLoggedIfGeneratedByXPert)]
  public class FitParameter : ProjectItemBase
  {
    public const string TableName = "FitParameter";
    public const Int32 Schema_0__InitialSchema = 0;
    public const Int32 Schema_2__VarianceIsLoggedIfGeneratedByXPert = 2;

    private FitParameterType _fitParameterType;
    [RenletiaPropertyMapping("FitParameterType", RenletiaDataTypes.Text, false, false)]
    public FitParameterType FitParameterType
    {
      get { return _fitParameterType; }
      set { SetFieldValue(ref _fitParameterType, value); }
    }

    /// <summary>
    /// The field is typed as RenletiaBase, so any mapped entity can be the fitted one. The getter
    /// resolves it through LoadReferencedInstanceIfNeeded.
    /// </summary>
    private RenletiaBase _fittedEntity;
    [RenletiaPropertyMapping("FittedEntity", RenletiaDataTypes.Reference, true, false)]
    public RenletiaBase FittedEntity
    {
      get { return LoadReferencedInstanceIfNeeded(ref _fittedEntity); }
      set { SetFieldValue(ref _fittedEntity, value); }
    }

    private Double _inputValue = Double.NaN;

    [RenletiaPropertyMapping("InputValue", RenletiaDataTypes.Double, false, false)]
    public Double InputValue
    {
      get { return _inputValue; }
      set { SetFieldValue(ref _inputValue, value); }
    }


    private Double _outputValue = Double.NaN;

    [RenletiaPropertyMapping("OutputValue", RenletiaDataTypes.Double, true, false)]
    public Double OutputValue
    {
      get { return _outputValue; }
      set { SetFieldValue(ref _outputValue, value); }
    }

    private bool _isFixed;
    /// <summary>
    /// False for FittedState
    /// </summary>
    [RenletiaPropertyMapping("IsFixed", RenletiaDataTypes.Boolean, false, false)]
    public bool IsFixed
    {
      get { return _isFixed; }
      set { SetFieldValue(ref _isFixed, value); }
    }

    private bool _isInputOverridden;
    [RenletiaPropertyMapping("IsInputOverridden", RenletiaDataTypes.Boolean, false, false)]
    public bool IsInputOverridden
    {
      get { return _isInputOverridden; }
      set { SetFieldValue(ref _isInputOverridden, value); }
    }

    private Double _variance = Double.NaN;
    /// <summary>
    /// Variance is the only mapping in this file given a schema version (2, matching the class
    /// mapping) and the extra text argument "null".
    /// </summary>
    [RenletiaPropertyMapping("Variance", RenletiaDataTypes.Double, true, false, Schema_2__VarianceIsLoggedIfGeneratedByXPert, "null")]
    public Double Variance
    {
      get { return _variance; }
      set { SetFieldValue(ref _variance, value); }
    }

  }
}
