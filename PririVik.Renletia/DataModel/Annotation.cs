namespace PririVik.Renletia.DataModel
{
  using System;
  using Types;

  /// <summary>
  /// Typed value attached to data; whether NumericValue or TextValue holds data depends on
  /// AnnotationType.
  /// </summary>
  [RenletiaClassMapping(TableName, Schema_0__InitialSchema)]
  public class Annotation : RenletiaBase
  {
    public const String TableName = "Annotation";

    public const Int32 Schema_0__InitialSchema = 0;

    /// <summary>
    /// NaN marks no numeric value, for annotations that carry text.
    /// </summary>
    private Double _numericValue = Double.NaN;

    [RenletiaPropertyMapping("NumericValue", RenletiaDataTypes.Double, true, true)]
    public Double NumericValue
    {
      get { return _numericValue; }
      set { SetFieldValue(ref _numericValue, value); }
    }

    private String _textValue;

    [RenletiaPropertyMapping("TextValue", RenletiaDataTypes.Text, true, true)]
    public String TextValue
    {
      get { return _textValue; }
      set { SetFieldValue(ref _textValue, value); }
    }



    private AnnotationType _annotationType;

    /// <summary>
    /// Specifies the type of the annotation data that can be expected in NumericValue 
    /// or TextValue.
    /// </summary>
    [RenletiaPropertyMapping("AnnotationType", RenletiaDataTypes.Text, false, true)]
    public AnnotationType AnnotationType
    {
      get { return _annotationType; }
      set { SetFieldValue(ref _annotationType, value); }
    }

    /// <summary>
    /// Defaults to unknown until a role is assigned.
    /// </summary>
    private AnnotationRole _annotationRole = AnnotationRole.AnnotationRoles.unknown;
    /// <summary>
    /// Specifies the role of the annotation with respect to specific application 
    /// features.
    /// </summary>
    [RenletiaPropertyMapping("AnnotationRole", RenletiaDataTypes.Text, false, true)]
    public AnnotationRole AnnotationRole
    {
      get
      {
        return _annotationRole;
      }

      set
      {
        SetFieldValue(ref _annotationRole, value);
      }
    }


    /// <summary>
    /// Shared instance that is created on first use and never saved through this getter.
    /// </summary>
    private static Annotation _outlierInstance;
    public static Annotation Outlier
    {
      get
      {
        Annotation instance = _outlierInstance;

        if (instance == null)
        {
          //no thread safety here: in the worst case two different objects will be returned
          instance = new Annotation();
          // IsOutlier compares against this literal, so both strings must stay identical.
          instance.SqlId = "IsOutlier";
          instance.AnnotationRole = AnnotationRole.AnnotationRoles.appdefined;
          instance.AnnotationType = AnnotationType.AnnotationTypes.boolean;
          _outlierInstance = instance;
        }
        return instance;
      }
    }

    /// <summary>
    /// Any annotation whose SqlId equals "IsOutlier" counts, including instances other than
    /// Outlier.
    /// </summary>
    public bool IsOutlier //for performance reasons not written in terms of 'Outlier'
    {
      get { return this.SqlId == "IsOutlier"; }
    }

  }
}
