/*
 * Defines the value kinds an annotation can hold (text, boolean, dimensionless, two concentration
 * units, pH and microplate positions) as cached singletons with a Caption and a FullDescription.
 * The base class creates each instance once per SqlId by calling SingletonFactory. The factory
 * maps the SqlId back to the enum through the base conversion and sets the two texts for that
 * kind. Strings that are not enum names become unknown instances that keep the original text, so a
 * stored value is never lost when it is loaded. The implicit operators convert between the enum
 * and its singleton in both directions.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    [TypeConverter(typeof(AnnotationType))]
    public class AnnotationType : ExtendedEnumBase<AnnotationType.AnnotationTypes, AnnotationType>
    {
        /// <summary>
        /// Each name is also the SqlId stored for that kind, and the match is case-sensitive, so
        /// "mM" and "gL" must keep their exact casing; unknown must remain the first value, because
        /// the base class uses it as the fallback.
        /// </summary>
        public enum AnnotationTypes
        {
            unknown,
            text,
            boolean,
            dimless,
            mM,
            gL,
            pH,
            microplate,
        }

        protected override AnnotationType SingletonFactory(string sqlId)
        {
            AnnotationType newMetadata = new AnnotationType() { SqlId = sqlId };
            // Any SqlId that is not a member name (for example "ph" or "") parses to unknown and
            // is handled by the first case, not by default.
            switch ((AnnotationTypes)newMetadata)
            {
                case AnnotationTypes.unknown:
                    switch (AnnotationTypes.unknown)
                    {
                        case AnnotationTypes.unknown:
                            // Only the literal "unknown" gets the bare "?" caption; any other
                            // unrecognised id keeps its text, e.g. "ppm" gives Caption "ppm(?)"
                            // and FullDescription "Unknown annotation-type: ppm".
                            if (default(AnnotationTypes).ToString().Equals(sqlId, StringComparison.InvariantCulture))
                            {
                                newMetadata.FullDescription = "Unknown annotation-type";
                                newMetadata.Caption = "?";
                            }
                            else
                            {
                                newMetadata.FullDescription = "Unknown annotation-type: " + sqlId;
                                newMetadata.Caption = sqlId + "(?)";
                            }
                            break;
                    }
                    break;
                case AnnotationTypes.text:
                    newMetadata.Caption = "text";
                    newMetadata.FullDescription = "Text";
                    break;
                case AnnotationTypes.boolean:
                    newMetadata.Caption = "boolean";
                    newMetadata.FullDescription = "Boolean";
                    break;
                case AnnotationTypes.dimless:
                    newMetadata.Caption = "Dimless";
                    newMetadata.FullDescription = "Dimensionless";
                    break;
                case AnnotationTypes.mM:
                    newMetadata.Caption = "millimolar";
                    newMetadata.FullDescription = "Millimolar concentration";
                    break;
                case AnnotationTypes.gL:
                    newMetadata.Caption = "gram/liter";
                    newMetadata.FullDescription = "Concentration in gram per liter";
                    break;
                case AnnotationTypes.pH:
                    newMetadata.Caption = "pH";
                    newMetadata.FullDescription = "pH value (Measure of acidity)";
                    break;
                case AnnotationTypes.microplate:
                    newMetadata.Caption = "microplate";
                    newMetadata.FullDescription = "Microtiter-plate and Well ID";
                    break;
                // Reached only when parsing yields a value with no case here, such as a new enum
                // member or a numeric SqlId outside the defined range.
                default:
                    string message = string.Format("Missing metadata for annotation-type '{0}'! The programmer forgot to handle this type in AnnotationType.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, message);
                    throw new NotImplementedException(message);
            }
            // Ensures every branch set both texts before the instance is cached; throwing here
            // means GetBySqlId also throws and stores nothing for the id.
            if(string.IsNullOrWhiteSpace(newMetadata.FullDescription) || string.IsNullOrWhiteSpace(newMetadata.Caption))
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "AnnotationType sanity check failed.");
                throw new NotImplementedException("AnnotationType sanity check failed.");
            }
            return newMetadata;
        }

        public string Caption { get; private set; }
        public string FullDescription { get; private set; }


        /// <summary>
        /// Both operators delegate to the base conversions; enum to object goes through the cache,
        /// object to enum returns unknown for null.
        /// </summary>
        public static implicit operator AnnotationType(AnnotationTypes enumVal) { return (AnnotationType)(ExtendedEnumBase<AnnotationTypes, AnnotationType>)enumVal; }
        public static implicit operator AnnotationTypes(AnnotationType singletonObject) { return (AnnotationTypes)(ExtendedEnumBase<AnnotationTypes, AnnotationType>)singletonObject; }
    }
}
