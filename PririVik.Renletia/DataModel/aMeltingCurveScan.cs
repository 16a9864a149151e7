/*
 * Persists the settings of a melting curve scan action: start and end temperature, duration,
 * excitation power, acquisition mode, scan speed, a count of cap scans to skip saving, and a
 * minimum delay between scans. It derives from aBase directly, not from mBase, so it declares its
 * own ExcitationPower and AcquisitionMode under the same mapping names that mBase uses.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;

  [RenletiaClassMapping(TableName, InitialSchemaVersion)]
  public class aMeltingCurveScan : aBase
  {
    /// <summary>
    /// The table name is "MeltingCurveScan", without the class's "a" prefix, whereas aThermostat's
    /// table is "aThermostat".
    /// </summary>
    public const String TableName = "MeltingCurveScan";

    public const Int32 InitialSchemaVersion = 0;

    private Double _startTemperature = Double.NaN;

    [RenletiaPropertyMapping("StartTemperature", RenletiaDataTypes.Double, false, true)]
    public Double StartTemperature
    {
      get { return _startTemperature; }
      set { SetFieldValue(ref _startTemperature, value); }
    }

    private Double _endTemperature = Double.NaN;

    [RenletiaPropertyMapping("EndTemperature", RenletiaDataTypes.Double, false, true)]
    public Double EndTemperature
    {
      get { return _endTemperature; }
      set { SetFieldValue(ref _endTemperature, value); }
    }

    private Double _duration = Double.NaN;

    [RenletiaPropertyMapping("Duration", RenletiaDataTypes.Double, false, true)]
    public Double Duration
    {
      get { return _duration; }
      set { SetFieldValue(ref _duration, value); }
    }

    /// <summary>
    /// Mapped with the same type and flags as ExcitationPower in mBase.
    /// </summary>
    private Double _excitationPower = Double.NaN;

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

    private Double _scanSpeed = Double.NaN;

    [RenletiaPropertyMapping("ScanSpeed", RenletiaDataTypes.Double, true, true)]
    public Double ScanSpeed
    {
      get { return _scanSpeed; }
      set { SetFieldValue(ref _scanSpeed, value); }
    }

    /// <summary>
    /// Unlike the doubles above, this count and the delay below default to 0 rather than NaN, so an
    /// unset value reads as zero skipped scans and no delay.
    /// </summary>
    private Int32 _numberOfCapScansToSkipSaving;
    [RenletiaPropertyMapping("NumberOfCapScansToSkipSaving", RenletiaDataTypes.Integer, false, true)]
    public Int32 NumberOfCapScansToSkipSaving
    {
      get { return _numberOfCapScansToSkipSaving; }
      set { SetFieldValue(ref _numberOfCapScansToSkipSaving, value); }
    }

    private Double _minimumDelayBetweenScans;

    [RenletiaPropertyMapping("MinimumDelayBetweenScans", RenletiaDataTypes.Double, false, true)]
    public Double MinimumDelayBetweenScans
    {
      get { return _minimumDelayBetweenScans; }
      set { SetFieldValue(ref _minimumDelayBetweenScans, value); }
    }

  }
}
