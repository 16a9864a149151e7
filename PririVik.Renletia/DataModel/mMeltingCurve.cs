/*
 * Persists a melting curve measurement on top of mBase: start and end temperature, duration, and a
 * blob trace of time, temperature and fluorescence points. All three doubles start as NaN.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using System.Diagnostics;
  using PririVik.Renletia.DataModel.Types;

  /// <summary>
  /// The mapping uses schema 4; the constants for schemas 0 and 1 are declared alongside it.
  /// </summary>
  [RenletiaClassMapping(TableName, Schema_4__StartAndEndTemperatureAreStoredInStartAndEndTemperatureProperties)]
  public class mMeltingCurve : mBase
  {
    public const String TableName = "mMeltingCurve";
    public const Int32 Schema_0__InitialSchema = 0;
    public const Int32 Schema_1__MeltingCurveMeasurementsDoNotHaveAStartAndEndTemperatureByDefault = 1;
    public const Int32 Schema_4__StartAndEndTemperatureAreStoredInStartAndEndTemperatureProperties = 4;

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
    /// The trace has no initializer, so it stays null until it is set.
    /// </summary>
    private ListOfTimeTemperatureFluorescencePoints _trace;
    [RenletiaPropertyMapping("Trace", RenletiaDataTypes.Blob, true, false)]
    public ListOfTimeTemperatureFluorescencePoints Trace
    {
      get { return _trace; }
      set { SetFieldValue(ref _trace, value); }
    }
  }
}
