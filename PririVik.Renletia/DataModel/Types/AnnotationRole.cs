/*
 * Builds the display metadata for each annotation role. The base class converts between the role
 * enum and shared AnnotationRole objects, and SingletonFactory fills in Caption and
 * FullDescription when an object is created for an id string. The factory casts the new object to
 * the enum to choose a case, so the base class's mapping from id to enum decides which text is
 * given. A role without a case, or with a blank caption or description, is logged and rejected
 * with an exception.
 */
using System;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types {

    [System.ComponentModel.TypeConverter(typeof(AnnotationRole))]
    public class AnnotationRole : ExtendedEnumBase<AnnotationRole.AnnotationRoles, AnnotationRole> {

        #region enum

        /// <summary>
        /// Each member needs a case in SingletonFactory; a member added without one makes the
        /// factory throw for it.
        /// </summary>
        public enum AnnotationRoles {
            unknown,
            userdefined,
            appdefined,
            target,
            ligand,
            competitor,
            category,
            dilutionseries,
            controlnegative,
            controlpositive,
            denaturant
        }

        #endregion

        protected override AnnotationRole SingletonFactory(string sqlId) {
            var o = new AnnotationRole { SqlId = sqlId };
            // The cast goes through the base class, so which member an id yields is decided there,
            // not here.
            switch ((AnnotationRoles)o) {
                case AnnotationRoles.unknown:
                    // Only an id equal to the literal text unknown gets the plain caption. Any
                    // other id that reaches this case keeps its text, so foo gives the caption
                    // foo(?) and the description Unknown annotation-role: foo.
                    if (AnnotationRoles.unknown.ToString().Equals(sqlId, StringComparison.InvariantCulture)) {
                        o.FullDescription = "Unknown annotation-role";
                        o.Caption = "?";
                    } else {
                        o.FullDescription = "Unknown annotation-role: " + sqlId;
                        o.Caption = sqlId + "(?)";
                    }
                    break;
                case AnnotationRoles.userdefined:
                    o.Caption = "User defined";
                    o.FullDescription = "User defined";
                    break;
                case AnnotationRoles.appdefined:
                    o.Caption = "App defined";
                    o.FullDescription = "Application defined";
                    break;
                case AnnotationRoles.target:
                    o.Caption = "Target";
                    o.FullDescription = "Target name and concentration (Affinity- & Competition-Analysis)";
                    break;
                case AnnotationRoles.ligand:
                    o.Caption = "Ligand";
                    o.FullDescription = "Ligand name and concentration (Affinity- & Competition-Analysis)";
                    break;
                case AnnotationRoles.competitor:
                    o.Caption = "Competitor";
                    o.FullDescription = "Competitor name and concentration (Competition-Analysis)";
                    break;
                case AnnotationRoles.category:
                    o.Caption = "Category";
                    o.FullDescription = "RENLETIA-objects referencing the very same annotation with this role belong to a Dilution-Named set";
                    break;
                case AnnotationRoles.dilutionseries:
                    o.Caption = "Dilution series";
                    o.FullDescription = "Dilution series";
                    break;
                case AnnotationRoles.controlnegative:
                    o.Caption = "Control-";
                    o.FullDescription = "Negative control";
                    break;
                case AnnotationRoles.controlpositive:
                    o.Caption = "Control+";
                    o.FullDescription = "Positive control";
                    break;
                case AnnotationRoles.denaturant:
                    o.Caption = "Denaturant";
                    o.FullDescription = "Denaturant";
                    break;
                default:
                    // Reached only for a member with no case above; the event is logged as
                    // Critical with id 10000 before the throw, so the gap shows in the trace even
                    // if the exception is caught.
                    string ErrMsg = string.Format("Missing metadata for annotation-role '{0}'! The programmer forgot to handle this type in AnnotationRole.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Critical, 10000, ErrMsg);
                    throw new NotImplementedException(ErrMsg);
            }
            // Every case above sets both texts, so this check guards new cases that leave either
            // text blank or whitespace.
            if (string.IsNullOrWhiteSpace(o.FullDescription) || string.IsNullOrWhiteSpace(o.Caption)) {
                Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "AnnotationRole sanity check failed.");
                throw new NotImplementedException("AnnotationRole sanity check failed.");
            }
            return o;
        }

        /// <summary>
        /// Both texts are set only inside the factory.
        /// </summary>
        public string Caption { get; private set; }
        public string FullDescription { get; private set; }

        #region TypeCasts

        /// <summary>
        /// Converts through the base class operator, then casts down, so the result is whatever
        /// object the base class holds for that member.
        /// </summary>
        public static implicit operator AnnotationRole(AnnotationRoles enumVal) {
            return (AnnotationRole)(ExtendedEnumBase<AnnotationRoles, AnnotationRole>)enumVal;
        }

        public static implicit operator AnnotationRoles(AnnotationRole singletonObject) {
            return (AnnotationRoles)(ExtendedEnumBase<AnnotationRoles, AnnotationRole>)singletonObject;
        }

        #endregion

    }

}
