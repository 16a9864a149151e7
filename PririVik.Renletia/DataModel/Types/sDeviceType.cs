/*
 * Represents a device type as an object built from its SQL id, carrying a FullDescription text.
 * SingletonFactory converts the id to the DeviceTypes enum through the base class and picks the
 * text in a switch. When an enum value has no case, it only logs a warning and uses the SqlId
 * itself as the description instead of throwing. The result is rejected only when that description
 * is blank. Implicit operators convert between the enum and the object.
 */
using System;
using System.ComponentModel;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types
{
    /// <summary>
    /// Names the class itself as the TypeConverter the component model looks up for this type.
    /// </summary>
    [TypeConverter(typeof(sDeviceType))]
    public class sDeviceType
        : ExtendedEnumBase<sDeviceType.DeviceTypes, sDeviceType>
    {
        #region Types

        // The _only_ purpose of these enums are
        //     a) speeding up the comparism of device-types
        // and
        //     b) let the compiler warn in case of typos.
        public enum DeviceTypes : int
        {
           unknown = 0,
           NT115nano = 1,
           NT115pico = 2,
           NTLabelFree = 3,
           NTAutomated = 4,
           Prometheus = 5,
           PrometheusPlex = 6,
        };

        #endregion //Types

        #region Singelton-Factory

        protected override sDeviceType SingletonFactory(String sqlId)
        {
            var ret = new sDeviceType() { SqlId = sqlId };

            // Only SqlId is set before the switch, so the case depends on how the base class maps
            // this id to a DeviceTypes member.
            switch ((DeviceTypes)ret)
            {
                case DeviceTypes.unknown:
                {
                    // The literal id unknown gets the plain text; any other id that maps to
                    // unknown keeps the id in its description.
                    DeviceTypes typeTestVar = DeviceTypes.unknown;
                    if (typeTestVar.ToString().Equals(sqlId, StringComparison.InvariantCulture))
                    {
                        ret.FullDescription = "Unknown device-type";
                    }
                    else
                    {
                        ret.FullDescription = "Unknown device-type: " + sqlId;
                    }
                }
                break;

                case DeviceTypes.NT115nano:
                ret.FullDescription = "Monolith NT.115";
                break;

                case DeviceTypes.NT115pico:
                ret.FullDescription = "Monolith NT.115 pico";
                break;

                case DeviceTypes.NTLabelFree:
                ret.FullDescription = "Monolith NT.Labelfree";
                break;

                case DeviceTypes.NTAutomated:
                ret.FullDescription = "Monolith NT.Automated";
                break;

                case DeviceTypes.Prometheus:
                ret.FullDescription = "Prometheus NT.48";
                break;

                case DeviceTypes.PrometheusPlex:
                ret.FullDescription = "Prometheus NT.Plex";
                break;

                default:
                {
                    // Logs a warning with event id 10000 rather than throwing, then falls back to
                    // the SqlId as the description.
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Warning,
                        10000,
                        "Unknown device-type SqlId. Metadata to that type is missing!"
                        );
                    ret.FullDescription = ret.SqlId;
                }
                break;
            }

            // Sanity checks
            if (String.IsNullOrWhiteSpace(ret.FullDescription))
            {
                // Fails only when the chosen description is blank, which the fallback allows only
                // if SqlId itself is blank.
                TheTraceSource.TraceEvent(
                    System.Diagnostics.TraceEventType.Warning,
                    0,
                    "sDeviceType sanity check failed.");

                throw new NotImplementedException("sDeviceType sanity check failed.");
            }

            return ret;
        }

        #endregion //Singelton-Factory

        #region Properties

        public String FullDescription { get; private set; }

        #endregion

        #region Cast operators

        /// <summary>
        /// Delegates to the base class conversion and narrows the result to sDeviceType.
        /// </summary>
        public static implicit operator sDeviceType(DeviceTypes enumVal)
        {
            return (sDeviceType)(ExtendedEnumBase<DeviceTypes, sDeviceType>)enumVal;
        }

        /// <summary>
        /// Converts back to the enum; the factory's switch uses it right after setting SqlId.
        /// </summary>
        public static implicit operator DeviceTypes(sDeviceType singletonObject)
        {
            return (DeviceTypes)(ExtendedEnumBase<DeviceTypes, sDeviceType>)singletonObject;
        }

        #endregion // Cast operators
    }
}
