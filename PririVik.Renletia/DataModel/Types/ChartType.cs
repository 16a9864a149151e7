/*
 * Defines the available chart kinds as cached singletons that carry only a display Caption. The
 * base class calls SingletonFactory once per new SqlId string. The factory parses that SqlId back
 * to the enum and picks the caption, so the three dose-response kinds show their plotted quantity
 * ("Fnorm", "ΔFnorm", "fraction bound") rather than their member names. The implicit operators
 * convert between the enum and the singleton.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    [TypeConverter(typeof(ChartType))]
    public class ChartType : ExtendedEnumBase<ChartType.ChartTypes, ChartType>
    {
        /// <summary>
        /// Names are stored as SqlId strings and matched exactly; unknown must stay first because
        /// the base class treats the first value as the fallback.
        /// </summary>
        public enum ChartTypes
        {
            unknown,
            DRraw,
            DRdelta,
            DRfraction,
            MicroplateColorMap,
            VantHoff,
            Kinetics,
            FreeStyleScatterPlot,
        }

        protected override ChartType SingletonFactory(string sqlId)
        {
            ChartType newMetadata = new ChartType() { SqlId = sqlId };
            switch ((ChartTypes)newMetadata)
            {
                case ChartTypes.unknown:
                    switch (ChartTypes.unknown)
                    {
                        case ChartTypes.unknown:
                            // An unrecognised id such as "Histogram" produces Caption
                            // "Histogram?", so the caller can still see the stored text; only
                            // "unknown" itself becomes "?".
                            if (default(ChartTypes).ToString().Equals(sqlId, System.StringComparison.InvariantCulture))
                                newMetadata.Caption = "?";
                            else
                                newMetadata.Caption = sqlId + "?";
                            break;
                    }
                    break;
                case ChartTypes.DRraw:
                    // The DR captions name the quantity on the y-axis, unlike the later kinds,
                    // whose captions repeat their member names.
                    newMetadata.Caption = "Fnorm";
                    break;
                case ChartTypes.DRdelta:
                    newMetadata.Caption = "ΔFnorm";
                    break;
                case ChartTypes.DRfraction:
                    newMetadata.Caption = "fraction bound";
                    break;
                case ChartTypes.MicroplateColorMap:
                    newMetadata.Caption = "MicroplateColorMap";
                    break;
                case ChartTypes.VantHoff:
                    newMetadata.Caption = "VantHoff";
                    break;
                case ChartTypes.Kinetics:
                    newMetadata.Caption = "Kinetics";
                    break;
                case ChartTypes.FreeStyleScatterPlot:
                    newMetadata.Caption = "FreeStyleScatterPlot";
                    break;
                // Only a parsed value that no case covers ends up here, such as a newly added
                // member or an out-of-range numeric SqlId; unmatched names go to unknown instead.
                default:
                    string message = string.Format("Missing metadata for chart-type '{0}'! The programmer forgot to handle this type in ChartType.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Critical, 10000, message);
                    throw new NotImplementedException(message);
            }
            // Checks only Caption, because this type has no FullDescription.
            if(string.IsNullOrWhiteSpace(newMetadata.Caption))
            {
                Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "ChartType sanity check failed.");
                throw new NotImplementedException("ChartType sanity check failed.");
            }
            return newMetadata;
        }

        public string Caption { get; private set; }


        /// <summary>
        /// Conversions delegate to the base-class operators; the downcast is valid because the
        /// singletons in the cache are always ChartType instances.
        /// </summary>
        public static implicit operator ChartType(ChartTypes enumVal) { return (ChartType)(ExtendedEnumBase<ChartTypes, ChartType>)enumVal; }
        public static implicit operator ChartTypes(ChartType singletonObject) { return (ChartTypes)(ExtendedEnumBase<ChartTypes, ChartType>)singletonObject; }
    }
}
