/*
 * Classifies device-type values for the control layer: one test picks out the nano, pico and
 * automated models, a wider one adds the label-free model, and each test has an overload that
 * converts the sDeviceType wrapper to its enum and defers to the enum version.
 */
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device
{
    public static class DeviceTypeExtensions
    {
        public static bool IsNT115Device(this sDeviceType.DeviceTypes deviceType)
        {
            return deviceType == sDeviceType.DeviceTypes.NT115nano ||
                   deviceType == sDeviceType.DeviceTypes.NT115pico ||
                   deviceType == sDeviceType.DeviceTypes.NTAutomated;
        }

        public static bool IsNT115Device(this sDeviceType deviceType)
        {
            return IsNT115Device((sDeviceType.DeviceTypes)deviceType);
        }

        /// <summary>
        /// Any value not named in the cases falls to the default and counts as not monolithic.
        /// </summary>
        public static bool IsMonolith(this sDeviceType.DeviceTypes deviceType)
        {
            switch (deviceType)
            {
                case sDeviceType.DeviceTypes.NT115nano:
                case sDeviceType.DeviceTypes.NT115pico:
                case sDeviceType.DeviceTypes.NTLabelFree:
                case sDeviceType.DeviceTypes.NTAutomated:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsMonolith(this sDeviceType deviceType)
        {
            return IsMonolith((sDeviceType.DeviceTypes)deviceType);
        }
    }
}
