/*
 * Defines the affinity analysis kinds as a fixed set of singleton objects, each with a short
 * Caption and a longer FullDescription. The base class keeps one instance per SqlId string and
 * calls SingletonFactory only when that string is first requested. The factory converts its own
 * SqlId back to the enum through the base conversion, which yields unknown for any string that
 * does not parse, and then fills in both texts. The two implicit operators let callers pass enum
 * values and singletons interchangeably.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    [TypeConverter(typeof(AffinityAnalysisType))]
    public class AffinityAnalysisType : ExtendedEnumBase<AffinityAnalysisType.AffinityAnalysisTypes, AffinityAnalysisType>
    {
        /// <summary>
        /// Member names double as SqlId strings, so renaming one changes which stored strings it
        /// matches; unknown must stay the first (lowest) value because the base class takes that as
        /// its fallback.
        /// </summary>
        public enum AffinityAnalysisTypes
        {
            unknown,
            mst,
            iniFluo,
        }

        protected override AffinityAnalysisType SingletonFactory(string sqlId)
        {
            AffinityAnalysisType newMetadata = new AffinityAnalysisType() { SqlId = sqlId };
            // The parse is case-sensitive and also accepts numeric strings, so "1" lands in the
            // mst case, while "MST" or "foo" lands in unknown; a number with no named member, such
            // as "7", reaches default and throws.
            switch ((AffinityAnalysisTypes)newMetadata)
            {
                case AffinityAnalysisTypes.unknown:
                    switch (AffinityAnalysisTypes.unknown)
                    {
                        case AffinityAnalysisTypes.unknown:
                            // Separates the real unknown id from an unrecognised string, which
                            // keeps its text in both fields, e.g. "foo" gives Caption "foo?".
                            if (default(AffinityAnalysisTypes).ToString().Equals(sqlId, StringComparison.InvariantCulture))
                            {
                                newMetadata.Caption = "?";
                                newMetadata.FullDescription = "Unknown AffinityAnalysis-analysis-type";
                            }
                            else
                            {
                                newMetadata.Caption = sqlId + "?";
                                newMetadata.FullDescription = "Unknown AffinityAnalysis-analysis-type: " + sqlId;
                            }
                            break;
                    }
                    break;
                case AffinityAnalysisTypes.mst:
                    newMetadata.Caption = "MST";
                    newMetadata.FullDescription = "Analysis of MST signals";
                    break;
                case AffinityAnalysisTypes.iniFluo:
                    newMetadata.Caption = "IniFluo";
                    newMetadata.FullDescription = "Analysis of non-MST signals: Initial Fluorescence, Bleaching-rate, ...";
                    break;
                default:
                    string message = string.Format("Missing metadata for AffinityAnalysis-analysis-type '{0}'! The programmer forgot to handle this type in AffinityAnalysisType.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, message);
                    throw new NotImplementedException(message);
            }
            // Catches a case that forgot to set either text; the exception leaves GetBySqlId, so
            // nothing is cached for that id.
            if(string.IsNullOrWhiteSpace(newMetadata.Caption) || string.IsNullOrWhiteSpace(newMetadata.FullDescription))
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "AffinityAnalysisType sanity check failed.");
                throw new NotImplementedException("AffinityAnalysisType sanity check failed.");
            }
            return newMetadata;
        }

        public string Caption { get; private set; }
        public string FullDescription { get; private set; }


        /// <summary>
        /// Both conversions reuse the base-class operators by casting through the base type; the
        /// downcast holds because the cache only ever stores instances of this class.
        /// </summary>
        public static implicit operator AffinityAnalysisType(AffinityAnalysisTypes enumVal) { return (AffinityAnalysisType)(ExtendedEnumBase<AffinityAnalysisTypes, AffinityAnalysisType>)enumVal; }
        public static implicit operator AffinityAnalysisTypes(AffinityAnalysisType singletonObject) { return (AffinityAnalysisTypes)(ExtendedEnumBase<AffinityAnalysisTypes, AffinityAnalysisType>)singletonObject; }
    }
}
