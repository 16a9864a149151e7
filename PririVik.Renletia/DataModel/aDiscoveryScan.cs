/*
 * Holds a discovery scan's settings and results as mapped properties on an aBase subclass. Most
 * values start as NaN, while OptimizeExcitationPower defaults to true and the excitation power
 * limits to 1 and 100. Each setter routes through the inherited SetFieldValue. CapillariesFound is
 * the only reference property, and its getter loads the referenced container through
 * LoadReferencedInstanceIfNeeded rather than returning the stored field as-is.
 */
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.DataModel {
  [RenletiaClassMapping("aDiscoveryScan")]
  public class aDiscoveryScan : aBase {
    /// <summary>
    /// NaN marks these doubles as not yet assigned, so a real value of zero is not confused with an
    /// empty one.
    /// </summary>
    private double _excitationPower = double.NaN;
    private bool _optimizeExcitationPower = true;
    private double _brightnessMaxLimit = double.NaN;
    private double _brightnessMinLimit = double.NaN;
    private double _brightnessAverageGoal = double.NaN;
    /// <summary>
    /// The float literals 1.0f and 100.0f convert to exactly 1.0 and 100.0 as doubles, so no
    /// rounding enters these defaults.
    /// </summary>
    private double _excitationPowerLowerLimit = 1.0f;
    private double _excitationPowerUpperLimit = 100.0f;
    /// <summary>
    /// No initializer, so this holds the default for sAcquisitionMode until a value is set.
    /// </summary>
    private sAcquisitionMode _acquisitionMode;
    private tContainer _capillariesFound;
    private double _excitationPowerOptimizationResult = double.NaN;

    [RenletiaPropertyMapping("AcquisitionMode", RenletiaDataTypes.Text, isNonQueryable:true)]
    public sAcquisitionMode AcquisitionMode {
      get {
        return _acquisitionMode;
      }
      set {
        SetFieldValue(ref _acquisitionMode , value);
      }
    }

    [RenletiaPropertyMapping("ExcitationPower", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double ExcitationPower {
      get {
        return _excitationPower;
      }
      set {
        SetFieldValue(ref _excitationPower, value);
      }
    }

    [RenletiaPropertyMapping("OptimizeExcitationPower", RenletiaDataTypes.Boolean)]
    public bool OptimizeExcitationPower {
      get {
        return _optimizeExcitationPower;
      }
      set {
        SetFieldValue(ref _optimizeExcitationPower, value);
      }
    }

    [RenletiaPropertyMapping("BrightnessMaxLimit", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double BrightnessMaxLimit {
      get {
        return _brightnessMaxLimit;
      }
      set {
        SetFieldValue(ref _brightnessMaxLimit, value);
      }
    }

    [RenletiaPropertyMapping("BrightnessMinLimit", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double BrightnessMinLimit {
      get {
        return _brightnessMinLimit;
      }
      set {
        SetFieldValue(ref _brightnessMinLimit, value);
      }
    }

    [RenletiaPropertyMapping("BrightnessAverageGoal", RenletiaDataTypes.Double, isNonQueryable:true)]
    public double BrightnessAverageGoal {
      get {
        return _brightnessAverageGoal;
      }
      set {
        SetFieldValue(ref _brightnessAverageGoal, value);
      }
    }

    [RenletiaPropertyMapping("ExcitationPowerLowerLimit", RenletiaDataTypes.Double)]
    public double ExcitationPowerLowerLimit {
      get {
        return _excitationPowerLowerLimit;
      }
      set {
        SetFieldValue(ref _excitationPowerLowerLimit, value);
      }
    }

    [RenletiaPropertyMapping("ExcitationPowerUpperLimit", RenletiaDataTypes.Double)]
    public double ExcitationPowerUpperLimit {
      get {
        return _excitationPowerUpperLimit;
      }
      set {
        SetFieldValue(ref _excitationPowerUpperLimit, value);
      }
    }

    /// <summary>
    /// This mapping and the one on ExcitationPowerOptimizationResult carry both isNonQueryable and
    /// isConsolidable set to false-for-consolidation, the flags used here for values that hold
    /// results.
    /// </summary>
    [RenletiaPropertyMapping("CapillariesFound", RenletiaDataTypes.Reference, isNonQueryable:true, isConsolidable:false)]
    public tContainer CapillariesFound {
      get {
        // The field is passed by ref so the helper can fill it with the loaded container, letting
        // later reads reuse that value.
        return LoadReferencedInstanceIfNeeded(ref _capillariesFound);
      }
      set {
        SetFieldValue(ref _capillariesFound, value);
      }
    }

    [RenletiaPropertyMapping("ExcitationPowerOptimizationResult", RenletiaDataTypes.Double, isNonQueryable:true, isConsolidable:false)]
    public double ExcitationPowerOptimizationResult {
      get {
        return _excitationPowerOptimizationResult;
      }
      set {
        SetFieldValue(ref _excitationPowerOptimizationResult, value);
      }
    }
  }
}
