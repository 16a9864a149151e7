/*
 * Holds a delay action's settings: a DelayType enum persisted as text and defaulting to
 * StartToStart, and a Seconds duration. Both setters go through the inherited SetFieldValue rather
 * than writing their fields directly.
 */
using System;

namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("aDelay")]
  public class aDelay : aBase {
    public enum DelayTypes {
      StartToStart,
      EndToStart
    }
    private DelayTypes _delayType = DelayTypes.StartToStart;
    [RenletiaPropertyMapping("DelayType", RenletiaDataTypes.Text, isNonQueryable:true)]
    public DelayTypes DelayType {
      get {
        return _delayType;
      }
      set {
        SetFieldValue(ref _delayType, value);
      }
    }
    /// <summary>
    /// Stays NaN until a duration is assigned, so zero seconds is a distinct, explicit value.
    /// </summary>
    private double _seconds = double.NaN;
    [RenletiaPropertyMapping("Seconds", RenletiaDataTypes.Double)]
    public double Seconds {
      get {
        return _seconds;
      }
      set {
        SetFieldValue(ref _seconds, value);
      }
    }

  }
}
