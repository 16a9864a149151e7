/*
 * Defines the ways an initial-fluorescence value can be taken from a trace as cached singletons.
 * Each one has a Caption, a FullDescription and a flag telling whether the strategy needs a region
 * chosen by the user. The base class creates each instance once per SqlId through
 * SingletonFactory, which parses the id back to the enum and fills in these fields. Three
 * strategies read a user-defined region and two use MST phase 1. The implicit operators convert
 * between the enum and its singleton.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    [TypeConverter(typeof(IniFluoEvaluationStrategyType))]
    public class IniFluoEvaluationStrategyType : ExtendedEnumBase<IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes, IniFluoEvaluationStrategyType>
    {
        /// <summary>
        /// Names are persisted as SqlId strings and compared case-sensitively; unknown must stay
        /// first because the base class uses the first value as the fallback.
        /// </summary>
        public enum IniFluoEvaluationStrategyTypes
        {
            unknown,
            IniFluoOfPhase1,
            SlopeOfPhase1,
            IniFluoOfManualRegion,
            SlopeOfManualRegion,
            AverageOfManualRegion,
        }

        protected override IniFluoEvaluationStrategyType SingletonFactory(string sqlId)
        {
            IniFluoEvaluationStrategyType newMetadata = new IniFluoEvaluationStrategyType() { SqlId = sqlId };
            // Case-sensitive parse: "SlopeOfPhase1" matches, "slopeofphase1" falls to the unknown
            // case, and a numeric id with no member reaches default.
            switch ((IniFluoEvaluationStrategyTypes)newMetadata)
            {
                case IniFluoEvaluationStrategyTypes.unknown:
                    switch (IniFluoEvaluationStrategyTypes.unknown)
                    {
                        case IniFluoEvaluationStrategyTypes.unknown:
                            // Unrecognised ids keep their text, e.g. "Median" gives Caption
                            // "Median?"; RequiresUserDefinedRegion stays false for every unknown
                            // instance.
                            if (default(IniFluoEvaluationStrategyTypes).ToString().Equals(sqlId, StringComparison.InvariantCulture))
                            {
                                newMetadata.Caption = "?";
                                newMetadata.FullDescription = "Unknown IniFluo-evaluation-strategy-type";
                            }
                            else
                            {
                                newMetadata.Caption = sqlId + "?";
                                newMetadata.FullDescription = "Unknown IniFluo-evaluation-strategy-type: " + sqlId;
                            }
                            break;
                    }
                    break;
                case IniFluoEvaluationStrategyTypes.IniFluoOfPhase1:
                    newMetadata.Caption = "IniFluo";
                    newMetadata.FullDescription = "Initial-fluorescence of MST-phase1";
                    // Phase-1 strategies work on a fixed part of the trace, so no region has to be
                    // chosen.
                    newMetadata.RequiresUserDefinedRegion = false;
                    break;
                case IniFluoEvaluationStrategyTypes.SlopeOfPhase1:
                    newMetadata.Caption = "Slope";
                    newMetadata.FullDescription = "Slope of MST-phase1";
                    newMetadata.RequiresUserDefinedRegion = false;
                    break;
                case IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion:
                    newMetadata.Caption = "IniFluo (manual)";
                    newMetadata.FullDescription = "Initial-fluorescence of user-defined region";
                    // The manual strategies set the flag, so callers can ask for a region before
                    // evaluating.
                    newMetadata.RequiresUserDefinedRegion = true;
                    break;
                case IniFluoEvaluationStrategyTypes.SlopeOfManualRegion:
                    newMetadata.Caption = "Slope (manual)";
                    newMetadata.FullDescription = "Slope of user-defined region";
                    newMetadata.RequiresUserDefinedRegion = true;
                    break;
                case IniFluoEvaluationStrategyTypes.AverageOfManualRegion:
                    newMetadata.Caption = "Average (manual)";
                    newMetadata.FullDescription = "Average of user-defined region";
                    newMetadata.RequiresUserDefinedRegion = true;
                    break;
                default:
                    string message = string.Format("Missing metadata for IniFluo-evaluation-strategy-type '{0}'! The programmer forgot to handle this type in MstTraceEvaluationStrategyType.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, message);
                    throw new NotImplementedException(message);
            }
            // Ensures both texts are set before the instance is cached; on failure GetBySqlId
            // throws and caches nothing for that id.
            if (string.IsNullOrWhiteSpace(newMetadata.Caption) || string.IsNullOrWhiteSpace(newMetadata.FullDescription))
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "MstTraceEvaluationStrategyType sanity check failed.");
                throw new NotImplementedException("MstTraceEvaluationStrategyType sanity check failed.");
            }
            return newMetadata;
        }

        public string Caption { get; private set; }
        public string FullDescription { get; private set; }

        /// <summary>
        /// Defaults to false, so only the three manual strategies report true.
        /// </summary>
        public bool RequiresUserDefinedRegion { get; private set; }


        /// <summary>
        /// Both operators delegate to the base-class conversions; the downcast holds because the
        /// cache only stores this type.
        /// </summary>
        public static implicit operator IniFluoEvaluationStrategyType(IniFluoEvaluationStrategyTypes enumVal) { return (IniFluoEvaluationStrategyType)(ExtendedEnumBase<IniFluoEvaluationStrategyTypes, IniFluoEvaluationStrategyType>)enumVal; }
        public static implicit operator IniFluoEvaluationStrategyTypes(IniFluoEvaluationStrategyType singletonObject) { return (IniFluoEvaluationStrategyTypes)(ExtendedEnumBase<IniFluoEvaluationStrategyTypes, IniFluoEvaluationStrategyType>)singletonObject; }
    }
}
