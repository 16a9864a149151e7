/*
 * Persists a thermostat action: Tsp, ramp slope and a timeout in seconds as settings, plus a
 * temperature trace stored as a blob. Tsp and RampSlope start as NaN, while Timeout starts at 0.
 */
namespace PririVik.Renletia.DataModel
{
  using System;
  using PririVik.Renletia.DataModel.Types;

  [RenletiaClassMapping(TableName, Schema0_InitialSchema)]
  public class aThermostat : aBase
  {
    public const String TableName = "aThermostat";

    public const Int32 Schema0_InitialSchema = 0;

    private Double _tsp = Double.NaN;
    [RenletiaPropertyMapping("Tsp", RenletiaDataTypes.Double, true, true)]
    public Double Tsp
    {
      get { return _tsp; }
      set { SetFieldValue(ref _tsp, value); }
    }

    private Double _rampSlope = Double.NaN;
    [RenletiaPropertyMapping("RampSlope", RenletiaDataTypes.Double, true, true)]
    public Double RampSlope
    {
      get { return _rampSlope; }
      set { SetFieldValue(ref _rampSlope, value); }
    }

    private Int32 _timeout;

    /// <summary>
    /// in [sec]
    /// </summary>
    [RenletiaPropertyMapping("Timeout", RenletiaDataTypes.Integer, false, true)]
    public Int32 Timeout
    {
      get { return _timeout; }
      set { SetFieldValue(ref _timeout, value); }
    }


    /// <summary>
    /// The trace is a plain field, not resolved through LoadReferencedInstanceIfNeeded; the blob
    /// goes through the same SetFieldValue path as the scalar values.
    /// </summary>
    private ListOfTfSingles _temperatureTrace;
    /// <summary>
    /// slope corrected trace holding T[°K], F[rfu] and time[s] values
    /// </summary>
    [RenletiaPropertyMapping("TemperatureTrace", RenletiaDataTypes.Blob, true, false)]
    public ListOfTfSingles TemperatureTrace
    {
      get { return _temperatureTrace; }
      set { SetFieldValue(ref _temperatureTrace, value); }
    }
  }
}
