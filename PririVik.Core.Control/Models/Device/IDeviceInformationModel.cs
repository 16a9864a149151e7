using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// Identity data of a device, enough to describe the device an operation ran on without a live
    /// connection.
    /// </summary>
    public interface IDeviceInformationModel {
        /// <summary>
        /// The device's  type.
        /// </summary>
        sDeviceType DeviceType { get; }
        /// <summary>
        /// Serial number of the device.
        /// </summary>
        string SerialNumber { get; }
        /// <summary>
        /// MAC address of the device.
        /// </summary>
        string MacAddress { get; }
        /// <summary>
        /// Creates a tDevice object that reflects this device.
        /// </summary>
        tDevice AsRenletiaDevice();
    }
}
