/*
 * Abstract base for measurement actions such as mCapScan and mMeltingCurve: excitation power,
 * acquisition mode, an optics reference, three off-center offsets, and Tm and Tsp values.
 * IsValidPercentageValue is a static range check that callers can apply to percentage inputs.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;

  public abstract class mBase : aBase
  {
    
    private  Double _excitationPower = Double.NaN;

    [RenletiaPropertyMapping("ExcitationPower", RenletiaDataTypes.Double, true, true)]
    public Double ExcitationPower
    {
      get { return _excitationPower; }
      set { SetFieldValue(ref _excitationPower, value); }
    }

    private sAcquisitionMode _acquisitionMode;

    [RenletiaPropertyMapping("AcquisitionMode", RenletiaDataTypes.Text, true, true)]
    public sAcquisitionMode AcquisitionMode
    {
      get { return _acquisitionMode; }
      set { SetFieldValue(ref _acquisitionMode, value); }
    }

    private tOptics _optics;

    [RenletiaPropertyMapping("Optics", RenletiaDataTypes.Reference, true, true)]
    public tOptics Optics
    {
      get { return LoadReferencedInstanceIfNeeded(ref _optics); }
      set { SetFieldValue(ref _optics, value); }
    }

    /// <summary>
    /// The three offsets default to 0.0, not NaN like the other doubles here.
    /// </summary>
    private Double _offCenterOffsetX;

    [RenletiaPropertyMapping("OffCenterOffsetX", RenletiaDataTypes.Double, false, true)]
    public Double OffCenterOffsetX
    {
      get { return _offCenterOffsetX; }
      set { SetFieldValue(ref _offCenterOffsetX, value); }
    }

    private Double _offCenterOffsetY;

    [RenletiaPropertyMapping("OffCenterOffsetY", RenletiaDataTypes.Double, false, true)]
    public Double OffCenterOffsetY
    {
      get { return _offCenterOffsetY; }
      set { SetFieldValue(ref _offCenterOffsetY, value); }
    }

    private Double _offCenterOffsetZ;

    [RenletiaPropertyMapping("OffCenterOffsetZ", RenletiaDataTypes.Double, false, true)]
    public Double OffCenterOffsetZ
    {
      get { return _offCenterOffsetZ; }
      set { SetFieldValue(ref _offCenterOffsetZ, value); }
    }

    private Double _tm = Double.NaN;

    [RenletiaPropertyMapping("Tm", RenletiaDataTypes.Double, true, false)]
    public Double Tm
    {
      get { return _tm; }
      set { SetFieldValue(ref _tm, value); }
    }

    private Double _tsp = Double.NaN;

    [RenletiaPropertyMapping("Tsp", RenletiaDataTypes.Double, true, false)]
    public Double Tsp
    {
      get { return _tsp; }
      set { SetFieldValue(ref _tsp, value); }
    }

    /// <summary>
    /// Accepts only values from 1.0 to 100.0 inclusive: 0.5 and 100.5 fail, while 1.0 and 100.0
    /// pass. NaN is tested first because every comparison with NaN is false, so it would otherwise
    /// pass both range checks and return true; allowNaN decides the result for NaN instead.
    /// </summary>
    public static Boolean IsValidPercentageValue(double valueToValidate, Boolean allowNaN = false)
    {
      if (Double.IsNaN(valueToValidate))
        return allowNaN;
      if (valueToValidate < 1.0)
        return false;
      if (valueToValidate > 100.0)
        return false;
      return true;
    }
  }
}
