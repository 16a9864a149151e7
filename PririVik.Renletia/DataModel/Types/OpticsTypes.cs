/*
 * Represents an optics type as an object built from its SQL id, carrying a readable
 * FullDescription. SingletonFactory sets the id, converts it to the OpticsTypes enum through the
 * base class and picks the description in a switch. An id that maps to unknown gets a generic or
 * id-specific text. An enum member without a case is logged and throws NotImplementedException. A
 * final check rejects any result whose description is blank, and implicit operators convert
 * between the enum and the object.
 */
using System;
using System.ComponentModel;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types
{
    /// <summary>
    /// Names the class itself as the TypeConverter the component model looks up for this type.
    /// </summary>
    [TypeConverter(typeof(sOpticsType))]
    public class sOpticsType
        : ExtendedEnumBase< sOpticsType.OpticsTypes, sOpticsType> 
    {
        #region Types

        /// <summary>
        /// Values run without gaps from 0 to 15, and every member has a case in the factory; a new
        /// member also needs a case there, or building it throws NotImplementedException.
        /// </summary>
        public enum OpticsTypes : int
        {
            unknown = 0,
            /****************************************************************************
             *   nano_
             ***/
            /**** TwoColor ***/
            nano_br_v1 = 1,
            nano_gr_v1 = 2,
            nano_bg_v1 = 3,

            /****************************************************************************
             *   pico_
             *   bpico_   (combination of nano_ and pico_)
             ***/
            pico_v1 = 4,
            bpico_v1 = 5,
            /**** v2 ***/
            pico_v2 = 6,
            bpico_v2 = 7,


            /****************************************************************************
             *   lf_
             *   similar to FluorescenceTracking
             ***/
            lf_v1 = 8,
            lf_v2 = 9,
            lf_v3 = 10,


            /****************************************************************************
             *   ts_
             ***/
            ts_v1 = 11,
            ts_mst_v1 = 12,


            /****************************************************************************
             *   parallax / backreflection_
             ***/

            backreflection_v1 = 13,
            combined_ts_backreflection_v1 = 14,


            /****************************************************************************
             *   dd_
             dual detection red       for new pico
             ***/
            dd_r_v1 = 15,
        };

        #endregion //Types

        #region Singelton-Factory

        /// <summary>
        /// Only SqlId is set before the switch, so the case taken depends on how the base class
        /// maps this id to an OpticsTypes member.
        /// </summary>
        protected override sOpticsType SingletonFactory(String sqlId)
        {
            var ret = new sOpticsType() { SqlId = sqlId };

            switch ((OpticsTypes)ret)
            {
                case OpticsTypes.unknown:
                {
                    OpticsTypes typeTestVar = OpticsTypes.unknown;
                    // The literal id unknown gets the plain text, while any other id that maps to
                    // unknown keeps the id in its description so it stays visible.
                    if (typeTestVar.ToString().Equals(sqlId, StringComparison.InvariantCulture))
                    {
                        ret.FullDescription = "Unknown optics-type";
                    }
                    else
                    {
                        ret.FullDescription = "Unknown optics-type: " + sqlId;
                    }
                }
                break;

                case OpticsTypes.nano_br_v1:
                ret.FullDescription = "Nano - BLUE/RED (v1)";
                break;

                case OpticsTypes.nano_gr_v1:
                ret.FullDescription = "Nano - GREEN/RED (v1)";
                break;

                case OpticsTypes.nano_bg_v1:
                ret.FullDescription = "Nano - BLUE/GREEN (v1)";
                break;

                case OpticsTypes.pico_v1:
                ret.FullDescription = "Pico - RED (NT.115)";
                break;

                case OpticsTypes.pico_v2:
                ret.FullDescription = "Pico - RED (NT.Automated)";
                break;

                case OpticsTypes.bpico_v1:
                ret.FullDescription = "Nano - BLUE / Pico - RED (NT.115)";
                break;

                case OpticsTypes.bpico_v2:
                ret.FullDescription = "Nano - BLUE / Pico - RED (NT.Automated)";
                break;


                case OpticsTypes.lf_v1:
                ret.FullDescription = "LabelFree (v1)";
                break;

                case OpticsTypes.lf_v2:
                ret.FullDescription = "LabelFree (v2)";
                break;

                case OpticsTypes.lf_v3:
                ret.FullDescription = "LabelFree (v3)";
                break;


                case OpticsTypes.ts_v1:
                ret.FullDescription = "Tryptophan-Shift (v1)";
                break;

                case OpticsTypes.ts_mst_v1:
                ret.FullDescription = "Tryptophan-Shift MST (v1)";
                break;

                case OpticsTypes.backreflection_v1:
                ret.FullDescription = "Backreflection (v1)";
                break;

                case OpticsTypes.combined_ts_backreflection_v1:
                ret.FullDescription = "Combined Tryptophan-Shift + Backreflection (v1)";
                break;

                case OpticsTypes.dd_r_v1:
                ret.FullDescription = "dual-detection red (v1)";
                break;

                default:
                {
                    var tgt = String.Format(
                        "Missing metadata for optics-type '{0}'! " +
                        "The programmer forgot to handle this type in sOpticsType.SingletonFactory()", sqlId);
                    // Logged as critical with event id 10000 before the throw, so the unhandled id
                    // also appears in the trace output.
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Critical,
                        10000,
                        tgt
                        );
                    throw new NotImplementedException(tgt);
                }
            }

            // Sanity checks
            if (String.IsNullOrWhiteSpace(ret.FullDescription))
            {
                // Each case must set a non-blank FullDescription; this rejects a case that leaves
                // it empty.
                TheTraceSource.TraceEvent(
                    System.Diagnostics.TraceEventType.Warning,
                    0,
                    "sOpticsType sanity check failed.");

                throw new NotImplementedException("sOpticsType sanity check failed.");
            }

            return ret;
        }

        #endregion //Singelton-Factory

        #region Properties

        /// <summary>
        /// Set only inside the factory; the single piece of metadata this type carries.
        /// </summary>
        public String FullDescription { get; private set; }

        #endregion

        #region Cast operators

        /// <summary>
        /// Delegates to the base class conversion and narrows the result to sOpticsType.
        /// </summary>
        public static implicit operator sOpticsType(OpticsTypes enumVal)
        {
            return (sOpticsType)(ExtendedEnumBase<OpticsTypes, sOpticsType>)enumVal;
        }

        /// <summary>
        /// Converts back to the enum; the factory's switch uses it right after setting SqlId.
        /// </summary>
        public static implicit operator OpticsTypes (sOpticsType singletonObject)
        {
            return (OpticsTypes)(ExtendedEnumBase<OpticsTypes, sOpticsType>)singletonObject;
        }

        #endregion // Cast operators
    }
}
