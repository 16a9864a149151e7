using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// A device manager manages a bunch of devices (of type IDeviceModel), which you can see at the birds eye level.
    /// Any method that accepts the parameter deviceFilter will only return those devices that have a device model that returns True for the condition. (For example: show only capable devices.)
    /// You can enable auto-discovery to instruct it to find devices. Once enabled devices will automatically appear in (or disappear from) the device models collection.
    /// This device manager is the central hub of all devices.
    /// </summary>
    public interface IDeviceManager : IDisposable {
		/// <summary>
		/// Collection of all devices managed by the device manager that pass a device filter (if supplied while calling one of the functions working on device filters).
		/// </summary>
		ReadOnlyObservableCollection<IDeviceModel> DeviceModels { get; }
        /// <summary>
        /// Acquisition modes that are disabled on the devices the device manager creates.
        /// </summary>
        sAcquisitionMode.AcquisitionModes[] DisabledAcquisitionModesWhenCreatingDevices { get; set; }
        /// <summary>
        /// Without a filter, presumably every discovered device is managed; with a filter, only
        /// devices whose model returns true for it.
        /// </summary>
        void EnableAutoDiscovery();
        void EnableAutoDiscovery(Func<IDeviceModel, bool> deviceFilter);
        /// <summary>
        /// Stops finding new devices; whether devices already in DeviceModels are removed is up to
        /// the implementation.
        /// </summary>
        void DisableAutoDiscovery();

        /// <summary>
        /// Use this method to add devices to the manager regularly by hand, not through discovery.
        /// </summary>
        /// <param name="deviceModel">The device to manage, given as device model.</param>
        bool AddDevice(IDeviceModel deviceModel);
        /// <summary>
        /// Try to find all devices that fulfil the device filter, once.
        /// In contrast to DiscoverDeviceOnce does DiscoverNewDevicesJustOnce not check if devices are already known to the device manager, and does not report them if they are known.
        /// </summary>
        Task DiscoverNewDevicesJustOnce(Func<IDeviceModel, bool> deviceFilter);
        /// <summary>
        /// Try to get a IDeviceModel object for the device with the host name passed as parameter and distribute it to all the device manager users by emitting events.
        /// </summary>
        /// <param name="hostName">Host name of the device to discover.</param>
        bool DiscoverDeviceOnce(string hostName, Func<IDeviceModel, bool> deviceFilter);
        /// <summary>
        /// Let the ClientDiscover listen for the specified devices by hostname. To make this method (much) more reactive it restart discovery setting the hostnames as address filters.
        /// Once the device is found, the device manager adds the device model to its list of managed devices.
        /// </summary>
        Task StartAutoDiscoverSpecificDevicesAsync(Func<IDeviceModel, bool> deviceFilter, params string[] hostNames);
	}

}
