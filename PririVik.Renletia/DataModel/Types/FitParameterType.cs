/*
 * Describes each fit parameter as an object built from its SQL id. SingletonFactory converts the
 * id to the FitParameterTypes enum through the base class, then fills Caption, FullDescription and
 * the owning FitEquationType. It checks the result before returning it. Every known parameter
 * belongs to one equation type, and its id must begin with that equation type's id plus an
 * underscore. The implicit operators convert between enum value and object, so callers can compare
 * and switch on enum members.
 */
using System;
using System.ComponentModel;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types
{
    /// <summary>
    /// Names the class itself as the TypeConverter the component model looks up for this type.
    /// </summary>
    [TypeConverter(typeof(FitParameterType))]
    public class FitParameterType
        : ExtendedEnumBase<FitParameterType.FitParameterTypes, FitParameterType> 
    {
        #region Types

        /// <summary>
        /// The text before the underscore must equal the SqlId of the equation type assigned in the
        /// factory: kd_ct passes only if the kd equation type's SqlId is kd, otherwise the factory
        /// throws.
        /// </summary>
        public enum FitParameterTypes : int
        {
            unknown = 0,

            kd_u = 1,
            kd_b = 2,
            kd_ct = 3,
            kd_kd = 4,

            hill_u = 5,
            hill_b = 6,
            hill_s = 7,
            hill_e = 8,
        };

        #endregion //Types

        #region Singelton-Factory

        /// <summary>
        /// Only SqlId is set before the switch, so the case taken depends on the enum member the
        /// base class maps this id to through the implicit cast.
        /// </summary>
        protected override FitParameterType SingletonFactory(string sqlId)
        {
            var ret = new FitParameterType() { SqlId = sqlId };

            switch ((FitParameterTypes)ret)
            {
                case FitParameterTypes.unknown:
                {
                    // Comparing with the enum's name separates the literal id unknown from other
                    // ids that map to unknown: an id xyz gets Caption xyz? and a description that
                    // names xyz.
                    FitParameterTypes typeTestVar = FitParameterTypes.unknown;
                    if (typeTestVar.ToString().Equals(sqlId, StringComparison.InvariantCulture))
                    {
                        ret.Caption = "?";
                        ret.FullDescription = "Unknown fit-parameter-type";
                    }
                    else
                    {
                        ret.Caption = sqlId + "?";
                        ret.FullDescription = "Unknown fit-parameter-type: " + sqlId;
                    }

                    // The equation checks after the switch run only when IsKnown is true, so this
                    // unknown equation type does not trip them.
                    ret.FitEquationType = FitEquationType.FitEquationTypes.unknown;
                }
                break;

                case FitParameterTypes.kd_b:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.kd;
                    ret.Caption = "Bound";
                    ret.FullDescription = "Bound";
                }
                break;

                case FitParameterTypes.kd_u:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.kd;
                    ret.Caption = "Unbound";
                    ret.FullDescription = "Unbound";
                }
                break;

                case FitParameterTypes.kd_ct:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.kd;
                    ret.Caption = "TargetConc";
                    ret.FullDescription = "Concentration of the target";
                }
                break;

                case FitParameterTypes.kd_kd:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.kd;
                    ret.Caption = "Kd";
                    ret.FullDescription = "Dissociation constant.";
                }
                break;

                case FitParameterTypes.hill_b:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.hill;
                    ret.Caption = "Bound";
                    ret.FullDescription = "Bound";
                }
                break;

                case FitParameterTypes.hill_u:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.hill;
                    ret.Caption = "Unbound";
                    ret.FullDescription = "Unbound";
                }
                break;

                case FitParameterTypes.hill_s:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.hill;
                    ret.Caption = "Hill Coeff.";
                    ret.FullDescription = "Hill coefficient";
                }
                break;

                case FitParameterTypes.hill_e:
                {
                    ret.FitEquationType = FitEquationType.FitEquationTypes.hill;
                    ret.Caption = "EC50";
                    ret.FullDescription = "EC50";
                }
                break;

                // Reached by an enum member with no case here; logged as a critical trace event
                // with id 10000, then thrown.
                default:
                {
                    var tgt = String.Format(
                        "Missing metadata for fit-parameter-type '{0}'! " +
                        "The programmer forgot to handle this type in FitParameterType.SingletonFactory()", sqlId);
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Critical,
                        10000,
                        tgt
                        );
                    throw new NotImplementedException(tgt);
                }
            }

            // Sanity checks
            if ((String.IsNullOrWhiteSpace(ret.Caption)) ||
                (String.IsNullOrWhiteSpace(ret.FullDescription)))
            {
                // Every case must set both Caption and FullDescription; a case that leaves either
                // blank is logged and rejected here.
                TheTraceSource.TraceEvent(
                    System.Diagnostics.TraceEventType.Warning,
                    0,
                    "FitParameterType sanity check failed.");

                throw new NotImplementedException("FitParameterType sanity check failed.");
            }

            // For a known parameter, kd_kd with an equation SqlId of kd passes because kd_kd
            // starts with kd_, while giving it the hill equation type would throw.
            if (ret.IsKnown == true)
            {
                if (ret.FitEquationType.IsKnown == false)
                {
                    var tgt = String.Format(
                       "Seems you forgot to initialize the FitEquationType metadata of the FitParameterType {0}", sqlId);
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Warning,
                        0,
                       tgt);

                    throw new NotImplementedException(tgt);
                }

                if (ret.SqlId.StartsWith(ret.FitEquationType.SqlId + "_") == false)
                {
                    var tgt = String.Format(
                       "Seems you forgot to initialize the FitEquationType metadata of the FitParameterType {0}", sqlId);
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Warning,
                        0,
                       tgt);

                    throw new NotImplementedException(tgt);
                }
            }

            return ret;
        }

        #endregion //Singelton-Factory

        #region Properties

        public FitEquationType FitEquationType { get; private set; }
        /// <summary>
        /// Short label; for unknown ids it is ? or the id followed by ?.
        /// </summary>
        public String Caption { get; private set; }
        public String FullDescription { get; private set; }

        #endregion

        #region Cast operators

        /// <summary>
        /// Delegates to the base class conversion and narrows the result to FitParameterType.
        /// </summary>
        public static implicit operator FitParameterType(FitParameterTypes enumVal)
        {
            return (FitParameterType)(ExtendedEnumBase<FitParameterTypes, FitParameterType>)enumVal;
        }

        /// <summary>
        /// Enum-from-object conversion that the factory's switch relies on right after setting
        /// SqlId.
        /// </summary>
        public static implicit operator FitParameterTypes(FitParameterType singletonObject)
        {
            return (FitParameterTypes)(ExtendedEnumBase<FitParameterTypes, FitParameterType>)singletonObject;
        }

        #endregion // Cast operators
    }
}
