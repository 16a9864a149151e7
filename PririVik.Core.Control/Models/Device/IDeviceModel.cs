using PririVik.Core.Control.Service_References.NteServiceReference;
using System;
using BrinoZo;
using PririVik.Renletia.DataModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// A device model connects to and represents a physical device with a NTE attached. It supplies basic information about the device to a higher layers of the program. Users can, for example, ask for the device type, its serial number or MAC address (which are unique), if it is currently connected or busy, its current or target temperature, or which, if any, container and action are currently loaded.
    /// Additionally, through the device model a user has access to basic device commands (like cancel currently running action, tray open or close) and the data stored on the device.
    /// </summary>
    public interface IDeviceModel : IDeviceInformationModel, IDisposable {

        /// <summary>
        /// Device capabilities as reported by the device. SupportsDiscoveryScan is null while this
        /// is not yet known.
        /// </summary>
        sContainerType TopmostContainerType { get; }
        Version NteVersion { get; }
        bool? SupportsDiscoveryScan { get; }
        bool SupportsDrawerCommands { get; }
        /// <summary>
        /// Acquisition modes the device can run; the manager's
        /// DisabledAcquisitionModesWhenCreatingDevices may narrow this.
        /// </summary>
        IEnumerable<sAcquisitionMode.AcquisitionModes> AvailableAcquisitionModes { get; }

        /// <summary>
        /// Values that the user is allowed to set for the thermostat as setpoint (in degree Celsius).
        /// Should, but does not have to, equal the physical device limit (which the driver can check and set by itself).
        /// </summary>
        Range<double> ThermostatRange { get; }
        /// <summary>
        /// The fastest temperature ramp [°C/s] the device is currently expected to be able to do.
        /// When device is uncapable of temperature ramp, this value is null.
        /// </summary>
        Nullable<double> MaximalTemperatureRamp { get; }

        /// <summary>
        /// The topmost (outermost) containers X-, Y- and Z-Origin.
        /// </summary>
        double[] TopmostContainerOrigin { get; }

        /// <summary>
        /// Returns true if the device is connected, false if not.
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// Event is fired on either change of the connected flag.
        /// </summary>
        event EventHandler IsConnectedChanged;

        /// <summary>
        /// Returns true if the device is currently doing something, which is one device API commands (open, close, update setpoint) or a template.
        /// In other words, a true value means that command sent to the device will fail due to "Device is Busy".
        /// </summary>
        bool IsBusy { get; }
        /// <summary>
        /// Event is fired on either change of the IsBusy flag.
        /// </summary>
        event EventHandler IsBusyChanged;

        /// <summary>
        /// Returns true if the tray is openend and false if the tray is closed.
        /// </summary>
        Nullable<bool> IsTrayOpen { get; }
        /// <summary>
        /// Event is fired on either change of the IsTrayOpen flag.
        /// </summary>
        event EventHandler IsTrayOpenChanged;

        /// <summary>
        /// The current Block Temperature in degrees Celsius that a PririVik device ("NTE") is at.
        /// AKA Cell Temperature.
        /// </summary>
        double CurrentTemperature { get; }
        /// <summary>
        /// Event is fired on change of CurrentTemperature ( by exact equal operation precision) which can be several time per second.
        /// </summary>
        event EventHandler CurrentTemperatureChanged;

        /// <summary>
        /// The target temperature in degrees Celsius that the NTE tries to reach and wait at as long as the device is open unless set otherwise afterwards.
        /// </summary>
        double ThermostatSetpoint { get; }
        /// <summary>
        /// Raised when ThermostatSetpoint changes, for example after UpdateThermostatSetpointAsync
        /// or OpenAsync.
        /// </summary>
        event EventHandler ThermostatSetpointChanged;

        /// <summary>
        /// If the NTE tries to reach the thermostat setpoint then this flag goes from false to true as soon as the measured Cell Temperature has reached a narrow enough range around the thermostat setpoint for a long enough period of time. It stays false otherwise.
        /// </summary>
        bool IsTemperatureGood { get; }
        /// <summary>
        /// Raised on either transition of IsTemperatureGood; it falls back to false when the
        /// temperature leaves the range.
        /// </summary>
        event EventHandler IsTemperatureGoodChanged;

        /// <summary>
        /// sqlID of the container currently loaded on the device, or null if no container is present.
        /// </summary>
        string CurrentlyLoadedTopmostContainerSqlId { get; }
        /// <summary>
        /// Raised on load and unload; the value is null when no container is present.
        /// </summary>
        event EventHandler CurrentlyLoadedTopmostContainerSqlIdChanged;

        /// <summary>
        /// sqlID of the device's current action.
        /// </summary>
        string TopmostActionSqlId { get; }
        /// <summary>
        /// Raised when the device starts or finishes an action.
        /// </summary>
        event EventHandler TopmostActionSqlIdChanged;
        /// <summary>
        /// True to poll device for new traces, false to stop polling, which also deletes the traces from the observable collection in RealTimeTraceModels.
        /// </summary>
        bool EnablePollingOfRealtimeTraces { get; set; }

        /// <summary>
        /// List of a device's traces. The collection is refreshed as long as EnablePollingOfRealtimeTraces is true.
        /// </summary>
        ReadOnlyObservableCollection<IRealTimeTraceModel> RealTimeTraceModels { get; }

        /// <summary>
        /// Open tray (true) or close tray (false), and immediatly return without knowing if this worked or not.
        /// </summary>
        void StartOpeningOrClosingTray(bool openIt);

        /// <summary>
        /// Cancels the action currently running on the device.
        /// </summary>
        bool CancelCurrentAction();

        /// <param name="remoteDataStorageFileName">Name of example DLS_Id_010.renletia</param>
        /// <return>Path to local file</return>
        string DownloadRemoteDataStorage(string remoteDataStorageFileName);

		/// <summary>
		/// True if the endpoint exists on the device and is working correctly.
		/// </summary>
		bool OffersEndpoint(Uri uri);

        /// <summary>
        /// Try to execute the passed template ("TopmostAction") on the device and tell us synchronously if it worked or not.
        /// </summary>
        TransferAndExecuteTemplateResult Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects);

        /// <summary>
        /// Try to execute the passed sequence/protocol ("TopmostAction") on the device and tell us asynchronously, through the passed measurement, if it worked or not.
        /// </summary>
        void Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects, PollableDeviceOperationModel measurement);
    }
}
