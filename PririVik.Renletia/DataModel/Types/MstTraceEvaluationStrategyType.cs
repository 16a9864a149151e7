/*
 * Gives each member of the nested strategy enum a caption and a full description. SingletonFactory
 * builds one instance per SQL id: it converts the new instance to the enum, fills both texts in a
 * switch, then rejects the result if either text is blank. The implicit operators at the end
 * convert in both directions by casting through ExtendedEnumBase, and the factory's switch relies
 * on the enum-direction operator.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types {
  /// <summary>
  /// Models the `trace fit mode` as e.g. configurable in NTA.
  /// </summary>
  [TypeConverter(typeof(MstTraceEvaluationStrategyType))]
  public class MstTraceEvaluationStrategyType : ExtendedEnumBase<MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes, MstTraceEvaluationStrategyType> {

    // The keys are short-forms of the strategies,
    // e.g. "o" for setting the strategy to "on-time"; "m" stands for manual.
    public enum MstTraceEvaluationStrategyTypes : int {
      /// <summary>
      /// The factory uses this member both for the literal id "unknown" and for any other id whose
      /// conversion ends up here.
      /// </summary>
      unknown, // see MstTraceEvaluationStrategyType.SingletonFactory implementation
      m,       // manual
      /// <summary>
      /// Obsolete members still get captions in the factory, but naming them in code produces
      /// compiler warnings.
      /// </summary>
      [Obsolete] jt,      // jump plus thermo
      [Obsolete] t,       // thermo only
      [Obsolete]  j,      // jump only
      o,       // on time
    }

    /// <summary>
    /// SqlId is set before the switch because the enum cast on the next line is the only way the
    /// instance's member is found.
    /// </summary>
    protected override MstTraceEvaluationStrategyType SingletonFactory(string sqlId) {
      var instance = new MstTraceEvaluationStrategyType { SqlId = sqlId };
      switch ((MstTraceEvaluationStrategyTypes)instance) {
        case MstTraceEvaluationStrategyTypes.unknown:
          // This is a culture-aware, case-sensitive comparison. For example, id "unknown" gives
          // caption "?", while id "x" landing here gives caption "x?" and description "Unknown
          // MST-trace-evaluation-strategy-type: x".
          if (MstTraceEvaluationStrategyTypes.unknown.ToString().Equals(sqlId, StringComparison.InvariantCulture)) {
            instance.Caption = "?";
            instance.FullDescription = "Unknown MST-trace-evaluation-strategy-type";
          } else {
            instance.Caption = sqlId + "?";
            instance.FullDescription = "Unknown MST-trace-evaluation-strategy-type: " + sqlId;
          }
          break;
        case MstTraceEvaluationStrategyTypes.m:
          instance.Caption = "Manual";
          instance.FullDescription = "User defined hot/cold regions";
          break;
        case MstTraceEvaluationStrategyTypes.o:
          instance.Caption = "On Time";
          instance.FullDescription = "On Time";
          break;
        case MstTraceEvaluationStrategyTypes.jt: // Deprecated ad Fw Capiche
          instance.Caption = "T-jump & thermophoresis";
          instance.FullDescription = "T-jump & thermophoresis";
          break;
        case MstTraceEvaluationStrategyTypes.t: // Deprecated ad Fw Capiche
          instance.Caption = "Thermophoresis only";
          instance.FullDescription = "Thermophoresis only";
          break;
        case MstTraceEvaluationStrategyTypes.j: // Deprecated ad Fw Capiche
          instance.Caption = "T-jump only";
          instance.FullDescription = "T-jump only";
          break;
        // Only an enum member without a case above reaches this branch. It logs critical event
        // 10000 and throws, so every new member needs its own case.
        default:
          string msg = String.Format("Missing metadata for MST-trace-evaluation-strategy-type '{0}'! " +
            "The programmer forgot to handle this type in MstTraceEvaluationStrategyType.SingletonFactory()", sqlId);
          TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, msg);
          throw new NotImplementedException(msg);
      }
      // Catches a case that leaves either text null, empty or whitespace; it logs a warning and
      // throws instead of returning the instance.
      if (String.IsNullOrWhiteSpace(instance.Caption) || String.IsNullOrWhiteSpace(instance.FullDescription)) {
        TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "MstTraceEvaluationStrategyType sanity check failed.");
        throw new NotImplementedException("MstTraceEvaluationStrategyType sanity check failed.");
      }
      return instance;
    }

    /// <summary>
    /// Short label, set only by the factory through the private setter.
    /// </summary>
    public string Caption { get; private set; }

    public string FullDescription { get; private set; }

    // -----------------------------------------------------------------------
    // Provide implicit conversion operators to/from the wrapped enum type.
    // -----------------------------------------------------------------------

    public static implicit operator MstTraceEvaluationStrategyType(MstTraceEvaluationStrategyTypes enumVal) {
      // Uses the base class conversion from the enum, then downcasts the result to this type.
      return (MstTraceEvaluationStrategyType)(ExtendedEnumBase<MstTraceEvaluationStrategyTypes, MstTraceEvaluationStrategyType>)enumVal;
    }

    public static implicit operator MstTraceEvaluationStrategyTypes(MstTraceEvaluationStrategyType singletonObject) {
      return (MstTraceEvaluationStrategyTypes)(ExtendedEnumBase<MstTraceEvaluationStrategyTypes, MstTraceEvaluationStrategyType>)singletonObject;
    }
  }
}
