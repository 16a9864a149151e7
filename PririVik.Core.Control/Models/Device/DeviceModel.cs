/*
 * Represents one remote device that is reached through two WCF endpoints sharing a base address: a
 * control endpoint used for identification, session-state polling, cancelling and external
 * processes, and a transfer endpoint used to upload action templates and download data storages.
 * CreateFromEndpointUri derives both URIs, reads the device info, fills the fixed capability
 * properties and then starts a dispatcher timer whose tick runs UpdateDeviceState.
 * UpdateDeviceState maps the polled session state onto change-notifying properties and the live
 * trace collection. Both WCF clients are cached in fields guarded by one lock and rebuilt on
 * demand after a ping check, and several failure paths drop a cached client so the next request
 * reconnects. Commands that drive the device stop the poll for their duration through
 * DeviceStateUpdateSuppressor and set IsBusy themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using BrinoZo;
using BrinoZo.IO;
using BrinoZo.Logging;

namespace PririVik.Core.Control.Models.Device
{
    /// <summary>
    /// Wraps one networked device that exposes an NteControl and an RenletiaTransfer WCF endpoint under
    /// the same base address. Instances come only from CreateFromEndpointUri, which returns null
    /// instead of a half-initialised model when the device cannot be reached or identified.
    /// </summary>
    public class DeviceModel : Disposable, IDeviceModel
    {
        /// <summary>
        /// One trace source shared by all instances, resolved once from the module container when
        /// the type is first used.
        /// </summary>
        private static readonly TraceSource _logger = BrinoZoControlModule.Resolve<TraceSource>();

        /// <summary>
        /// Set only in Dispose. The tick handler reads it both before and after an update, so a
        /// poll that is still running when the model is disposed does not restart the timer.
        /// </summary>
        private bool _hasBeenDisposed;
        /// <summary>
        /// Guards both cached client fields: GetNteControlClient, GetNteTransferClient and the
        /// failure paths that null a client all take this lock.
        /// </summary>
        private readonly object _lockWcfClientInstantiation = new object();
        /// <summary>
        /// Drives the state poll. Each tick stops it and restarts it only after the update
        /// finishes, so updates on one model never overlap through the timer alone.
        /// </summary>
        private readonly DispatcherTimer _deviceStateUpdateTimer;
        /// <summary>
        /// Cached control client, reused while its state is Opened. Setting it to null makes the
        /// next GetNteControlClient ping the device and open a new one.
        /// </summary>
        private NteControlClient _nteControlClient;
        /// <summary>
        /// Cached transfer client with the same reuse rule. GetNteTransferClient aborts a stale
        /// instance before replacing it.
        /// </summary>
        private RenletiaTransferClient _nteTransferClient;

        /// <summary>
        /// Both URIs are fixed in the constructor, and OffersEndpoint compares against them.
        /// </summary>
        private readonly Uri _renletiaTransferUri;
        /// <summary>
        /// Its Host is also the address that IsPingable sends its ping to, so both endpoints are
        /// assumed to live on one host.
        /// </summary>
        private readonly Uri _nteControlUri;

        /// <summary>
        /// Private so that only CreateFromEndpointUri can build instances. This constructor does no
        /// network I/O; it only derives the URIs and sets up the timer and collections.
        /// </summary>
        private DeviceModel(Uri endpointUri)
        {
            if (endpointUri == null)
                throw new ArgumentNullException("endpointUri");

            var uriString = endpointUri.ToString();
            // Either endpoint may be given. The sibling is built by cutting at the last '/' and
            // appending the other name, so base/RenletiaTransfer yields base/NteControl and the
            // reverse. Any other suffix is rejected.
            if (uriString.EndsWith("/RenletiaTransfer"))
            {
                _renletiaTransferUri = endpointUri;
                _nteControlUri = new Uri(uriString.Substring(0, uriString.LastIndexOf('/')) + "/NteControl");
            }
            else if (uriString.EndsWith("/NteControl"))
            {
                _nteControlUri = endpointUri;
                _renletiaTransferUri = new Uri(uriString.Substring(0, uriString.LastIndexOf('/')) + "/RenletiaTransfer");
            }
            else
            {
                throw new ArgumentException(string.Format("Unknown endpoint {0}", endpointUri), "endpointUri");
            }

            // Stays unknown until CreateFromEndpointUri has read a known type from the device.
            DeviceType = sDeviceType.DeviceTypes.unknown;
            // The wrapper is a live view over _realTimeTraceModels, so changes made to the inner
            // collection show through RealTimeTraceModels without exposing Add or Remove.
            _realTimeTraceModelsReadOnly = new ReadOnlyObservableCollection<IRealTimeTraceModel>(_realTimeTraceModels);
            // Created on the module's dispatcher at Background priority. Ticks, and therefore the
            // start of every poll, run on that dispatcher's thread.
            _deviceStateUpdateTimer = new DispatcherTimer(DispatcherPriority.Background, BrinoZoControlModule.Resolve<Dispatcher>());
            _deviceStateUpdateTimer.Interval = TimeSpan.FromMilliseconds(10); // Initial update directly on startup
            _deviceStateUpdateTimer.Tick += DeviceStateUpdateTimer_OnTick;

            //Default value
            AvailableAcquisitionModes = Enumerable.Empty<sAcquisitionMode.AcquisitionModes>();
        }

        /// <summary>
        /// Builds the model, then on each failure disposes it and returns null: no control client
        /// (ping or open failed), a timeout or communication error on GetDeviceInfo, or an unknown
        /// device or container type. Only a fully identified model gets its poll timer started. Any
        /// acquisition mode listed in disabledAcquisitionModes is dropped from
        /// AvailableAcquisitionModes, and a null array disables none.
        /// </summary>
        public static DeviceModel CreateFromEndpointUri(Uri endpointUri, params sAcquisitionMode.AcquisitionModes[] disabledAcquisitionModes)
        {
            using (_logger.ActivityScope(string.Format("DeviceModel.CreateFromEndpointUri({0})", endpointUri)))
            {

                if (endpointUri == null)
                    throw new ArgumentNullException("endpointUri");

                var deviceModel = new DeviceModel(endpointUri);
                // Opens and caches the control client. Later calls in this method and the first
                // poll reuse the same instance.
                var nteControlClient = deviceModel.GetNteControlClient();
                if (nteControlClient == null)
                {
                    deviceModel.Dispose();
                    return null;
                }

                DeviceInfo deviceInfo;
                try
                {
                    // Other exception types are not caught here and propagate to the caller after
                    // the activity scope closes, leaving the model undisposed.
                    deviceInfo = nteControlClient.GetDeviceInfo();
                }
                catch (TimeoutException)
                {
                    deviceInfo = null;
                }
                catch (CommunicationException)
                {
                    deviceInfo = null;
                }

                if (deviceInfo == null)
                {
                    deviceModel.Dispose();
                    return null;
                }

                // Both SQL ids are resolved through lookup tables. An id the tables do not know
                // gives an entry whose IsKnown is false, and the device is then rejected.
                var deviceType = sDeviceType.GetBySqlId(deviceInfo.DeviceTypeSqlId);
                var topmostContainerType = sContainerType.GetBySqlId(deviceInfo.TopmostContainerTypeSqlId);
                if (!deviceType.IsKnown || !topmostContainerType.IsKnown)
                {
                    deviceModel.Dispose();
                    return null;
                }

                deviceModel.DeviceType = deviceType;
                deviceModel.TopmostContainerType = topmostContainerType;
                deviceModel.SerialNumber = deviceInfo.SerialNumber;
                deviceModel.MacAddress = deviceInfo.MacAddress;
                // The device reports its version with an "NTE v" prefix. Stripping it leaves the
                // dotted number that Version parses, and a string that does not parse throws here.
                deviceModel.NteVersion = new Version(deviceInfo.NteVersion.Replace("NTE v", string.Empty));
                var isOlderNteThanVersion2 = deviceModel.NteVersion.Major == 1;
                // Three outcomes. A major version of 1 makes the condition true and gives false. A
                // newer NTE on a non-Prometheus device also makes it true and gives true. A newer
                // NTE on a Prometheus device makes it false and gives null, which leaves the
                // capability undetermined.
                deviceModel.SupportsDiscoveryScan = isOlderNteThanVersion2 || deviceType != sDeviceType.DeviceTypes.Prometheus ? (bool?) !isOlderNteThanVersion2 : null;
                deviceModel.SupportsDrawerCommands = !deviceType.IsNT115Device();
                // A null id list from the device yields an empty list. ToList evaluates the query
                // once, so later reads of the property do not repeat the lookups.
                deviceModel.AvailableAcquisitionModes =
                    (deviceInfo.AvailableAcquisitionModeSqlIds ?? Enumerable.Empty<string>())
                        .Select(sAcquisitionMode.GetBySqlId)
                        .Select(acquisitionMode => (sAcquisitionMode.AcquisitionModes) acquisitionMode)
                        .Where(acquisitionMode => disabledAcquisitionModes == null || !disabledAcquisitionModes.Contains(acquisitionMode))
                        .ToList();
                deviceModel.TopmostContainerOrigin = deviceInfo.TopmostContainerPositionCoordinates;
                deviceModel.ThermostatRange = new Range<double>(deviceInfo.ThermostatSetpointMin, deviceInfo.ThermostatSetpointMax);
                // Runs the first poll at once, so the state properties begin to fill before this
                // method returns.
                deviceModel.StartUpdateStateTimer();

                return deviceModel;
            }
        }

        public sDeviceType DeviceType { get; private set; }

        public sContainerType TopmostContainerType { get; private set; }

        public string SerialNumber { get; private set; }

        public string MacAddress { get; private set; }

        public Version NteVersion { get; private set; }

        public bool? SupportsDiscoveryScan { get; private set; }

        public bool SupportsDrawerCommands { get; private set; }

        public IEnumerable<sAcquisitionMode.AcquisitionModes> AvailableAcquisitionModes { get; private set; }

        /// <summary>
        /// A constant that is not read from the device.
        /// </summary>
        public double? MaximalTemperatureRamp { get { return 7; } }

        /// <summary>
        /// Taken as is from DeviceInfo, so it holds whatever coordinate array the device sent.
        /// </summary>
        public double[] TopmostContainerOrigin { get; private set; }

        /// <summary>
        /// Built from the device's minimum and maximum thermostat setpoints reported in DeviceInfo.
        /// </summary>
        public Range<double> ThermostatRange { get; private set; }

        /// <summary>
        /// Starts as true, so a new model counts as connected until a poll fails. Only
        /// DisconnectedUnexpectedly sets it to false, and only a successful session-state poll sets
        /// it back to true.
        /// </summary>
        private bool _isConnected = true;
        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// The setter raises the event only on a real change, so repeated polls that report the
        /// same state stay silent.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                if (_isConnected == value)
                    return;

                _isConnected = value;
                OnIsConnectedChanged();
            }
        }

        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe in between
        /// cannot null it. The queued delegate calls that captured copy later, even if the
        /// subscription has since changed.
        /// </summary>
        protected virtual void OnIsConnectedChanged()
        {
            var handler = IsConnectedChanged;
            if (handler != null)
            {
                // BeginInvoke queues the handler on the UI dispatcher and returns at once, so setters
                // called from a pool thread do not wait for the handler to run.
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        /// <summary>
        /// Set to true by the command methods before they talk to the device and recomputed by
        /// every successful poll from whether an action id is running.
        /// </summary>
        private bool _isBusy;
        public event EventHandler IsBusyChanged;

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                OnIsBusyChanged();
            }
        }

        protected virtual void OnIsBusyChanged()
        {
            var handler = IsBusyChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        /// <summary>
        /// Three states: true for an open gate, false for a closed one, and null when unknown,
        /// moving, or disconnected.
        /// </summary>
        private bool? _isTrayOpen;
        public event EventHandler IsTrayOpenChanged;

        public bool? IsTrayOpen
        {
            get { return _isTrayOpen; }
            private set
            {
                if (_isTrayOpen == value)
                    return;

                _isTrayOpen = value;
                OnIsTrayOpenChanged();
            }
        }

        protected virtual void OnIsTrayOpenChanged()
        {
            var handler = IsTrayOpenChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        /// <summary>
        /// Mirrors the session state's current topmost container id and is reset to null on
        /// disconnect.
        /// </summary>
        private string _currentlyLoadedTopmostContainerSqlId;
        public event EventHandler CurrentlyLoadedTopmostContainerSqlIdChanged;

        public string CurrentlyLoadedTopmostContainerSqlId
        {
            get { return _currentlyLoadedTopmostContainerSqlId; }
            private set
            {
                // string.Equals treats two nulls as equal, so going from null to null raises
                // nothing.
                if (string.Equals(_currentlyLoadedTopmostContainerSqlId, value))
                    return;

                _currentlyLoadedTopmostContainerSqlId = value;
                OnCurrentlyLoadedTopmostContainerSqlIdChanged();
            }
        }

        protected virtual void OnCurrentlyLoadedTopmostContainerSqlIdChanged()
        {
            var handler = CurrentlyLoadedTopmostContainerSqlIdChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        /// <summary>
        /// Gets or sets whether or not to poll realtime traces
        /// </summary>
        private bool _enablePollingOfRealtimeTraces;

        /// <summary>
        /// Setting it to true fetches nothing at once; the next poll fetches traces. Setting it to
        /// false queues a clear of the collection on the dispatcher.
        /// </summary>
        public bool EnablePollingOfRealtimeTraces
        {
            get { return _enablePollingOfRealtimeTraces; }
            set
            {
                if (_enablePollingOfRealtimeTraces == value)
                    return;

                _enablePollingOfRealtimeTraces = value;
                if (!_enablePollingOfRealtimeTraces)
                    ClearRealTimeTraces();
            }
        }

        /// <summary>
        /// The only writable store behind RealTimeTraceModels. It is changed only in work queued on
        /// the dispatcher: ClearRealTimeTraces and the merge at the end of UpdateDeviceState.
        /// </summary>
        private readonly NoResetObservableCollection<IRealTimeTraceModel> _realTimeTraceModels = new NoResetObservableCollection<IRealTimeTraceModel>();
        private readonly ReadOnlyObservableCollection<IRealTimeTraceModel> _realTimeTraceModelsReadOnly;

        public ReadOnlyObservableCollection<IRealTimeTraceModel> RealTimeTraceModels
        {
            get { return _realTimeTraceModelsReadOnly; }
        }

        /// <summary>
        /// Queued at Background priority rather than run directly, because callers such as
        /// DisconnectedUnexpectedly can run off the dispatcher thread.
        /// </summary>
        private void ClearRealTimeTraces()
        {
            BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Background, (Action) (_realTimeTraceModels.Clear));
        }

        /// <summary>
        /// NaN until the first successful poll, which lets a reader tell "not yet read" apart from
        /// a real temperature.
        /// </summary>
        private double _currentTemperature = double.NaN;
        public event EventHandler CurrentTemperatureChanged;

        public double CurrentTemperature
        {
            get { return _currentTemperature; }
            private set
            {
                // The tolerance of 0.0001 passed to the helper keeps tiny differences between
                // polls from raising the event.
                if (!BrinoZo.Math.EqualsWithEpsilon(_currentTemperature, value, 0.0001))
                {
                    _currentTemperature = value;
                    OnCurrentTemperatureChanged();
                }
            }
        }

        protected virtual void OnCurrentTemperatureChanged()
        {
            var handler = CurrentTemperatureChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        private double _thermostatSetpoint;
        public event EventHandler ThermostatSetpointChanged;

        public double ThermostatSetpoint
        {
            get { return _thermostatSetpoint; }
            private set
            {
                // Compared exactly, unlike CurrentTemperature, so any difference in the reported
                // setpoint raises the event.
                if (_thermostatSetpoint != value)
                {
                    _thermostatSetpoint = value;
                    OnThermostatSetpointChanged();
                }
            }
        }

        protected virtual void OnThermostatSetpointChanged()
        {
            var handler = ThermostatSetpointChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        private bool _isTemperatureGood;
        public event EventHandler IsTemperatureGoodChanged;

        public bool IsTemperatureGood
        {
            get { return _isTemperatureGood; }
            private set
            {
                if (_isTemperatureGood != value)
                {
                    _isTemperatureGood = value;
                    OnIsTemperatureGoodChanged();
                }
            }
        }

        /// <summary>
        /// Unlike the other change events, this one runs its handler on the setter's thread
        /// straight away instead of posting it to the dispatcher.
        /// </summary>
        protected virtual void OnIsTemperatureGoodChanged()
        {
            var handler = IsTemperatureGoodChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Holds the last action id that the session state reports as started, and is reset to null
        /// on disconnect.
        /// </summary>
        private string _topmostActionSqlId;

        public string TopmostActionSqlId
        {
            get { return _topmostActionSqlId; }
            private set
            {
                if (_topmostActionSqlId != value)
                {
                    _topmostActionSqlId = value;
                    OnTopmostActionSqlIdChanged();
                }
            }
        }

        public event EventHandler TopmostActionSqlIdChanged;

        protected virtual void OnTopmostActionSqlIdChanged()
        {
            EventHandler handler = TopmostActionSqlIdChanged;
            if (handler != null)
            {
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.Send, // Mono's WindowsBase implements no Dispatcher.Invoke; queued at the highest priority instead
                    new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        /// <summary>
        /// Builds a data-model device keyed by the MAC address and carrying the serial number and
        /// device type read at creation.
        /// </summary>
        public tDevice AsRenletiaDevice()
        {
            return new tDevice(MacAddress) { SerialNumber = SerialNumber, DeviceType = DeviceType };
        }

        /// <summary>
        /// Returns true only for Succeeded. Every other result is logged and gives false. A missing
        /// control client throws instead of returning false.
        /// </summary>
        public bool CancelCurrentAction()
        {
            using (_logger.ActivityScope(string.Format("DeviceModel.CancelCurrentAction({0})", SerialNumber)))
            {
                _logger.TraceEvent(TraceEventType.Verbose, 0, "About to get a NteControlClient instance", SerialNumber);
                var nteControlClient = GetNteControlClient();
                if (nteControlClient == null)
                    throw new Exception("Failed to create a client for the NteControl WCF service. Please check firewall and WCF settings.");

                _logger.TraceEvent(TraceEventType.Verbose, 0, "About to execute INteControl.CancelActionTask()", SerialNumber);
                var previousInnerChannelOperationTimeout = nteControlClient.InnerChannel.OperationTimeout; // It can actually take a long time to cancel an operation -- mainly because we block the device until the cancel event has been written to shared memory
                // The longer timeout applies only to this call; the next line restores the old
                // value, so later calls on the shared cached client keep their usual limit.
                nteControlClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(20);
                var result = nteControlClient.CancelActionTask();
                nteControlClient.InnerChannel.OperationTimeout = previousInnerChannelOperationTimeout;
                switch (result)
                {
                    case OperationResults.Succeeded:
                        return true;
                    case OperationResults.DeviceIsBusy:
                    case OperationResults.ObjectNotFound:
                    case OperationResults.DeviceUncapable:
                    case OperationResults.UnspecifiedError:
                        _logger.TraceEvent(TraceEventType.Error, 0, "Failed to cancel ongoing action. Received unexpected OperationResult: {1}", SerialNumber, result.ToString());
                        return false;
                    default:
                        _logger.TraceEvent(TraceEventType.Critical, 0, "Unhandled OperationResult value: {1}", SerialNumber, result.ToString());
                        return false;
                }
            }
        }

        /// <summary>
        /// Runs a one-off drawer action on the device: it saves a single handling action to a
        /// temporary data storage and uploads it through the transfer endpoint. The method returns
        /// once the device has accepted the action and does not wait for the drawer to move. Throws
        /// if the device is disconnected or busy, if no transfer client can be made, on a 5-second
        /// timeout, or when the device reports failure.
        /// </summary>
        public void StartOpeningOrClosingTray(bool openIt)
        {
            using (_logger.ActivityScope(string.Format("DeviceModel.Start{0}Tray({1})", openIt ? "Opening" : "Closing", SerialNumber)))
            {
                if (!IsConnected)
                    throw new Exception("Device is currently not reachable");
                if (IsBusy)
                    throw new Exception("Device is currently busy");

                // Stops the poll for the rest of this block so that a tick cannot overwrite the
                // busy and tray values set below. Dispose restarts the timer even when the block
                // throws.
                using (new DeviceStateUpdateSuppressor(this))
                {
                    // Marked busy and tray unknown at once so bound UI reacts before the device
                    // confirms. The first poll after the suppressor ends replaces these values
                    // with the device's real state.
                    IsBusy = true;
                    IsTrayOpen = null;

                    _logger.TraceEvent(TraceEventType.Information, 0, "DeviceModel.Start{0}Tray({1}): About to generate action template.", openIt ? "Opening" : "Closing", SerialNumber);
                    var tempFile = TempUtils.GetTempFileName(true);
                    // Opening uses the RemoveSample operation and closing uses CloseGate. Tag and
                    // Caption tell the two templates apart.
                    var drawerControlAction = openIt
                        ? new aHandling() { Operation = aHandling.Operations.RemoveSample, Caption = "Open Drawer", Tag = "OpenDrawer" }
                        : new aHandling() { Operation = aHandling.Operations.CloseGate, Caption = "Close Drawer", Tag = "CloseDrawer" };
                    using (var dataStorage = RenletiaBase.DataStorage.Create(tempFile))
                    {
                        dataStorage.Save(drawerControlAction);
                    }

                    _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.Start{0}Tray({1}): About to get a RenletiaTransferClient instance", openIt ? "Opening" : "Closing", SerialNumber);
                    var nteTransferClient = GetNteTransferClient();
                    if (nteTransferClient == null)
                        throw new Exception("Failed to create a client for the RenletiaTransfer WCF service. Please check firewall and WCF settings.");

                    _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.Start{0}Tray({1}): About to execute IRenletiaTransferClient.TransferAndExecuteTemplateAsync()", openIt ? "Opening" : "Closing", SerialNumber);
                    TransferAndExecuteTemplateResult transferAndExecuteTemplateResult;
                    // DeleteOnClose removes the temporary template file when this stream closes,
                    // whatever the outcome. FileShare.None keeps other writers out during the
                    // upload.
                    using (var wd = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    {
                        var transferAndExecuteTask = nteTransferClient.TransferAndExecuteTemplateAsync(false, drawerControlAction.SqlId, wd);
                        // Waits at most 5 seconds. On timeout the cached transfer client is
                        // dropped under the lock, so the next transfer call opens a fresh one
                        // rather than reusing the one that stalled.
                        if (!transferAndExecuteTask.Wait(5000))
                        {
                            lock (_lockWcfClientInstantiation)
                                _nteTransferClient = null;
                            throw new TimeoutException("Timed-out while executing WCF IRenletiaTransfer.TransferAndExecuteTemplate() method");
                        }
                        transferAndExecuteTemplateResult = transferAndExecuteTask.Result;
                        // Only the result status matters for a drawer action, so the returned
                        // data-storage stream is closed without being read.
                        transferAndExecuteTemplateResult.CurrentWorkingDataStorage.Close();
                    }
                    if (transferAndExecuteTemplateResult == null)
                        throw new Exception("Failed to transfer and execute action to the device");
                    if (!transferAndExecuteTemplateResult.Succeeded)
                        throw new Exception("Device failed to execute action: " + transferAndExecuteTemplateResult.ErrorMessage);
                }

                _logger.TraceEvent(TraceEventType.Verbose, 0, @"DeviceModel.Start{0}Tray({1}): Finished successfully", openIt ? "Opening" : "Closing", SerialNumber);
            }
        }

        /// <summary>
        /// Saves copies of the objects into a temporary template, uploads it with the topmost
        /// action's id, writes the returned working data storage to a second temporary file, and
        /// then moves the measurement data from that file into target inside one transaction.
        /// Returns the device's result so the caller can reach the remote file name and action id.
        /// </summary>
        public TransferAndExecuteTemplateResult Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects)
        {
            // Materialised once, so a lazy sequence is not evaluated again by anything that reads
            // it later in the method.
            objects = objects.ToList();
            
            if (!IsConnected)
                throw new Exception("Device is currently not reachable");
            if (IsBusy)
                throw new Exception("Device is currently busy");

            using (new DeviceStateUpdateSuppressor(this))
            {
                IsBusy = true;

                _logger.TraceEvent(TraceEventType.Verbose, 0, "ProjectModel.StartNewMeasurement(): About to generate action template.");
                var tempFile = TempUtils.GetTempFileName(true);
                using (var dataStorage = RenletiaBase.DataStorage.Create(tempFile))
                {
                    dataStorage.SaveCopyMany(objects);
                }

                _logger.TraceEvent(TraceEventType.Verbose, 0, "ProjectModel.StartNewMeasurement(): About to execute IRenletiaTransfer.TransferAndExecuteTemplate() WCF method");
                var nteTransferClient = GetNteTransferClient();
                if (nteTransferClient == null)
                    throw new Exception("Failed to create a client for the RenletiaTransfer WCF service. Please check firewall and WCF settings.");

                var tempDownloadFile = TempUtils.GetTempFileName(true);
                TransferAndExecuteTemplateResult transferAndExecuteTemplateResult;
                using (var rs = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.None, 4096))
                using (var ws = new FileStream(tempDownloadFile, FileMode.Create))
                {
                    // The upload here passes true where the drawer command passes false. The
                    // 5-second wait has the same limit as the tray commands, but on timeout the
                    // cached client is kept.
                    var transferAndExecuteTask = nteTransferClient.TransferAndExecuteTemplateAsync(true, topmostAction.SqlId, rs);
                    if (!transferAndExecuteTask.Wait(5000))
                        throw new Exception("Timed-out while executing WCF IRenletiaTransfer.TransferAndExecuteTemplate() method");
                    transferAndExecuteTemplateResult = transferAndExecuteTask.Result;
                    // The device's working storage is copied out before any check on Succeeded, so
                    // the download file exists even when the call failed.
                    transferAndExecuteTemplateResult.CurrentWorkingDataStorage.CopyTo(ws);
                }

                if (!transferAndExecuteTemplateResult.Succeeded)
                    throw new Exception("Failed to transfer and execute measurement template: " + transferAndExecuteTemplateResult.ErrorMessage);

                // The transfer into the project runs in one transaction and is committed only if
                // TransferMeasurementDataFromDownloadedDataStorageIntoProjectFile returns without
                // throwing.
                using (var ts = target.BeginTransaction())
                {
                    PollableDeviceOperationModel.TransferMeasurementDataFromDownloadedDataStorageIntoProjectFile(transferAndExecuteTemplateResult.TopmostActionSqlId, tempDownloadFile, ts);
                    ts.CommitTransaction();
                }

                return transferAndExecuteTemplateResult;
            }
        }

        /// <summary>
        /// Runs the same upload and import as the other overload, then binds the measurement model
        /// to this device, the remote storage file name and the action id from the result, for
        /// later polling.
        /// </summary>
        public void Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects, PollableDeviceOperationModel measurement)
        {
            var result = Execute(target, topmostAction, objects);
            measurement.Attach(this, result.DataStorageFileName, result.TopmostActionSqlId);
        }

        public bool OffersEndpoint(Uri uri)
        {
            // Uri equality is used, so a URI naming either derived endpoint matches this device.
            return uri == _renletiaTransferUri || uri == _nteControlUri;
        }

        /// <summary>
        /// Copies a remote data storage into a new local temporary file and returns its path.
        /// Returns null when no transfer client can be made or when the download throws. In the
        /// second case the cached transfer client is also dropped so the next call reconnects.
        /// </summary>
        public string DownloadRemoteDataStorage(string remoteDataStorageFileName)
        {
            if (remoteDataStorageFileName == null)
                throw new ArgumentNullException("remoteDataStorageFileName");

            _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.DownloadDataStorage({0}): Starting download", remoteDataStorageFileName);

            var nteTransferClient = GetNteTransferClient();
            if (nteTransferClient == null)
            {
                _logger.TraceEvent(TraceEventType.Information, 0,
                    "DeviceModel.DownloadRemoteDataStorage({0}): Failed to create a client for the RenletiaTransfer WCF service. Please check if the NTE is running and also check firewall and WCF settings.",
                    _renletiaTransferUri);
                return null;
            }

            var localFileName = TempUtils.GetTempFileName(true);
            using (var tempLocalDataStorageFile = new FileStream(localFileName, FileMode.Create))
            {
                try
                {
                    var getDataStorageTask = nteTransferClient.GetDataStorageAsync(remoteDataStorageFileName);
                    // Result blocks until the download task completes. A fault surfaces here
                    // wrapped in an AggregateException and is handled by the catch below.
                    getDataStorageTask.Result.CopyTo(tempLocalDataStorageFile);
                    getDataStorageTask.Result.Close();
                }
                catch (Exception ex)
                {
                    _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.DownloadRemoteDataStorage({0}): Failed to download file {1}", remoteDataStorageFileName, ex);
                    lock (_lockWcfClientInstantiation)
                        _nteTransferClient = null;
                    return null;
                }
            }

            _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.DownloadDataStorage({0}): Finished download", remoteDataStorageFileName);

            return localFileName;
        }

        /// <summary>
        /// Asks the device to run a named batch file through the control endpoint and maps the
        /// result the same way CancelCurrentAction does: true only for Succeeded.
        /// </summary>
        public bool TestNteUpgrade()
        {
            using (_logger.ActivityScope(string.Format("DeviceModel.TestNteUpgrade({0})", SerialNumber)))
            {
                _logger.TraceEvent(TraceEventType.Verbose, 0, "About to get a NteControlClient instance", SerialNumber);
                var nteControlClient = GetNteControlClient();
                if (nteControlClient == null)
                    throw new Exception("Failed to create a client for the NteControl WCF service. Please check firewall and WCF settings.");

                _logger.TraceEvent(TraceEventType.Verbose, 0, "About to execute INteControl.StartExternalProcess()", SerialNumber);
                // The cached control client is cleared before the call. The local reference is
                // still used below, and the next GetNteControlClient opens a new client, so the
                // 30-second timeout set next stays on a client that nothing else reuses.
                _nteControlClient = null;
                nteControlClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(30);
                var result = nteControlClient.StartExternalProcess("NteUpgradeTest.bat", "DasIstEinParameter", "", false);
                switch (result)
                {
                    case OperationResults.Succeeded:
                        return true;
                    case OperationResults.DeviceIsBusy:
                    case OperationResults.ObjectNotFound:
                    case OperationResults.DeviceUncapable:
                    case OperationResults.UnspecifiedError:
                        _logger.TraceEvent(TraceEventType.Error, 0, "Failed to execute external process on device. Received unexpected OperationResult: {1}", SerialNumber, result.ToString());
                        return false;
                    default:
                        _logger.TraceEvent(TraceEventType.Critical, 0, "Unhandled OperationResult value: {1}", SerialNumber, result.ToString());
                        return false;
                }
            }
        }
        #region Device communication helpers

        /// <summary>
        /// Pings the endpoint host with a 200 ms timeout. A PingException or a null reply counts as
        /// unreachable. The client getters use this so that an offline device fails fast instead of
        /// waiting out a WCF connect timeout.
        /// </summary>
        private bool IsPingable()
        {
            bool pingable;
            using (var ping = new Ping())
            {
                try
                {
                    var pr = ping.Send(_nteControlUri.Host, 200);
                    if (pr == null)
                        return false;
                    pingable = pr.Status == IPStatus.Success;
                }
                catch (PingException)
                {
                    return false;
                }
            }
            return pingable;
        }

        /// <summary>
        /// Returns the open cached client, or pings the device and opens a new client using the
        /// "NetTcpBinding_INteControl" configuration, or returns null. Errors from creating or
        /// opening the client are logged and give null rather than an exception. The whole
        /// sequence, ping included, runs under the lock, so concurrent callers wait and then reuse
        /// the client the first one opened.
        /// </summary>
        private NteControlClient GetNteControlClient()
        {
            lock (_lockWcfClientInstantiation)
            {
                if (_nteControlClient != null && _nteControlClient.State == CommunicationState.Opened)
                    return _nteControlClient;

                // A cached client in any state but Opened is dropped here without an explicit
                // Abort.
                if (_nteControlClient != null)
                    _nteControlClient = null;

                if (!IsPingable())
                {
                    _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.GetNteControlClient({0}): Device was not pingable. Can't connect to INteControl WCF service!", _nteControlUri);
                    return null;
                }

                NteControlClient controlClient = null;
                try
                {
                    controlClient = new NteControlClient("NetTcpBinding_INteControl", new EndpointAddress(_nteControlUri));
                    // A 5-second per-operation limit applies to every control call unless a caller
                    // changes it for one call, as CancelCurrentAction does.
                    controlClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(5);
                    controlClient.Open();
                    _nteControlClient = controlClient;
                    return _nteControlClient;
                }
                catch (Exception ex)
                {
                    // Abort, not Close, because a client whose Open failed cannot complete a
                    // graceful close.
                    if (controlClient != null)
                        controlClient.Abort();
                    _logger.TraceEvent(TraceEventType.Verbose, 0,
                                       "DeviceModel.GetNteControlClient({0}): Device seems to be pingable, but no connection to the INteControl WCF endpoint could be established. Please check potential firewall settings. Restarting the device might help solve this problem. {1}: {2}",
                                       _nteControlUri, ex.GetType().Name, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Follows the same reuse, ping and open sequence as GetNteControlClient under the same
        /// lock, but uses the "NetTcpBinding_IRenletiaTransfer" configuration. No per-operation
        /// timeout is set here, so the binding's own setting applies.
        /// </summary>
        private RenletiaTransferClient GetNteTransferClient()
        {
            lock (_lockWcfClientInstantiation)
            {
                if (_nteTransferClient != null && _nteTransferClient.State == CommunicationState.Opened)
                    return _nteTransferClient;

                if (_nteTransferClient != null)
                {
                    _nteTransferClient.Abort();
                    _nteTransferClient = null;
                }

                if (!IsPingable())
                {
                    _logger.TraceEvent(TraceEventType.Verbose, 0, "DeviceModel.GetNteTransferClient({0}): Device was not pingable. Can't connect to IRenletiaTransfer WCF service!", _renletiaTransferUri);
                    return null;
                }

                try
                {
                    var transferClient = new RenletiaTransferClient("NetTcpBinding_IRenletiaTransfer", new EndpointAddress(_renletiaTransferUri));
                    transferClient.Open();
                    _nteTransferClient = transferClient;
                    return _nteTransferClient;
                }
                catch (Exception ex)
                {
                    _logger.TraceEvent(TraceEventType.Information, 0,
                                       "DeviceModel.GetNteTransferClient({0}): Device seems to be pingable, but no connection to the IRenletiaTransfer WCF endpoint could be established. Please check potential firewall settings. Restarting the device might help solve this problem. {1}: {2}",
                                       _renletiaTransferUri, ex.GetType().Name, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Stops the timer first so no second tick starts while this update is awaiting. The try
        /// and catch matter because an exception that escapes an async void handler is rethrown on
        /// the dispatcher. Any unexpected error is treated as a disconnect, and polling then
        /// carries on.
        /// </summary>
        private async void DeviceStateUpdateTimer_OnTick(object sender, EventArgs eventArgs)
        {
            _deviceStateUpdateTimer.Stop();

            if (_hasBeenDisposed)
                return;

            try
            {
                await UpdateDeviceState();
            }
            catch (Exception ex)
            {
                _logger.TraceEvent(TraceEventType.Error, 0, "DeviceModel.DeviceStateUpdateTimer_OnTick({0}): Unhandled exception raised while updating device state: {1}", SerialNumber, ex.Message);
                DisconnectedUnexpectedly();
            }

            // The disposed check is repeated because Dispose may have run while the update was
            // awaiting.
            if (!_hasBeenDisposed)
                _deviceStateUpdateTimer.Start();
        }

        /// <summary>
        /// Moves the model to its disconnected state. It drops the cached control client so the
        /// next poll reconnects, and clears every session-derived property and the trace list. Each
        /// property changed here queues its change event, and a property that was already at the
        /// target value stays silent.
        /// </summary>
        private void DisconnectedUnexpectedly()
        {
            lock (_lockWcfClientInstantiation)
                _nteControlClient = null;

            IsConnected = false;
            IsBusy = false;
            IsTrayOpen = null;
            CurrentlyLoadedTopmostContainerSqlId = null;
            TopmostActionSqlId = null;
            ClearRealTimeTraces();
        }

        /// <summary>
        /// Turns remote-call failures into null results. A FaultException, bare or inside an
        /// AggregateException, means the service answered with an error, so the connection is kept.
        /// A timeout or communication error marks the device disconnected. Any other exception is
        /// rethrown to the tick handler. The fault check must come first because FaultException
        /// derives from CommunicationException and would otherwise count as a disconnect.
        /// </summary>
        private async Task<T> CommunicationHelper<T>(Func<Task<T>> func) where T : class
        {
            try
            {
                return await func.Invoke();
            }
            catch (Exception ex)
            {
                if (ex is FaultException || ex is AggregateException && ex.InnerException is FaultException)
                    return null;

                if (ex is TimeoutException || ex is CommunicationException)
                {
                    DisconnectedUnexpectedly();
                    return null;
                }

                throw;
            }
        }

        private async Task UpdateDeviceState()
        {
            // Runs on the thread pool because the ping and Open inside GetNteControlClient block,
            // and the tick starts on the dispatcher thread.
            var nteControlClient = await Task.Run(() => GetNteControlClient());
            if (nteControlClient == null)
            {
                DisconnectedUnexpectedly();
                return;
            }

            var sessionState = await CommunicationHelper(nteControlClient.GetSessionStateAsync);
            // Null means either a service fault or a disconnect that CommunicationHelper has
            // already handled. Other properties keep their last values.
            if (sessionState == null)
            {
                if (DeviceType.IsNT115Device())
                    IsBusy = true; // The downside of not supporting RemoteMachine.GetSessionState() -- just disable this device until we can find out what is going on on the device
                return;
            }

            IsConnected = true;
            IsBusy = !string.IsNullOrWhiteSpace(sessionState.CurrentlyExecutingActionId);
            // The gate reports two flags. Exactly one set gives a definite answer, and both set or
            // both clear give null (unknown).
            if (sessionState.GateIsOpen && !sessionState.GateIsClosed)
                IsTrayOpen = true;
            else if (sessionState.GateIsClosed && !sessionState.GateIsOpen)
                IsTrayOpen = false;
            else
                IsTrayOpen = null;
            CurrentlyLoadedTopmostContainerSqlId = sessionState.CurrentTopmmostContainerId;
            CurrentTemperature = sessionState.CurrentTemperature;
            ThermostatSetpoint = sessionState.ThermostatSetpoint;
            IsTemperatureGood = sessionState.IsTemperatureGood;
            TopmostActionSqlId = sessionState.LastActionStartedId;

            if (!EnablePollingOfRealtimeTraces)
                return;

            // Traces are fetched only while an action runs with the tray closed. Otherwise the
            // list is emptied, so stale curves disappear once a run ends or the drawer opens.
            if (!IsBusy || IsTrayOpen != false)
            {
                ClearRealTimeTraces();
                return;
            }

            var wcfRealTimeTraces = await CommunicationHelper(nteControlClient.GetCurrentTracesAsync);
            if (wcfRealTimeTraces == null)
                return;

            // Merges by matching. Each existing model tries the remaining device traces in order.
            // The first one it accepts updates it and leaves the list, and a model that matches
            // none is queued for removal. For example, with models A and B and traces t1, t2, t3,
            // if A accepts t2, then B tries t1 and t3, matches neither and is removed, and t1 and
            // t3 become new models.
            var tempWcfRealTimeTraces = wcfRealTimeTraces.ToList();
            var realTimeTraceModelsToBeRemoved = new List<RealTimeTraceModel>();
            foreach (var realTimeTraceModel in _realTimeTraceModels.OfType<RealTimeTraceModel>())
            {
                for (var i = 0; i < tempWcfRealTimeTraces.Count; i++)
                {
                    var wcfTraceData = tempWcfRealTimeTraces[i];
                    if (realTimeTraceModel.UpdateFromWcfTraceData(wcfTraceData))
                    {
                        tempWcfRealTimeTraces.Remove(wcfTraceData);
                        break;
                    }
                    // The last-index check runs after the match test, so a model is queued for
                    // removal only after it has failed against every remaining trace.
                    if (i == tempWcfRealTimeTraces.Count - 1)
                        realTimeTraceModelsToBeRemoved.Add(realTimeTraceModel);
                }
            }

            // The collection is changed only on the dispatcher, because it is bound to the UI.
            // Queued at DataBind priority, above the poll timer's Background priority, so the change
            // is applied before the timer's next tick; the poll does not wait for it.
            BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.DataBind, (Action) (() =>
            {
                foreach (var realTimeTraceModel in realTimeTraceModelsToBeRemoved)
                    _realTimeTraceModels.Remove(realTimeTraceModel);

                foreach (var wcfTraceData in tempWcfRealTimeTraces)
                    _realTimeTraceModels.Add(new RealTimeTraceModel(wcfTraceData));
            })); // not awaited: Mono's DispatcherOperation can't be awaited (no GetAwaiter, Task not implemented); it runs before the next Background-priority tick
        }

        /// <summary>
        /// Holds the poll timer stopped for the lifetime of a using block. Any IDeviceModel is
        /// accepted, but only a DeviceModel has its timer stopped and restarted; for other
        /// implementations both the constructor and Dispose do nothing beyond the null check.
        /// </summary>
        private class DeviceStateUpdateSuppressor : IDisposable
        {
            private readonly DeviceModel _deviceBeingSuppressed;

            public DeviceStateUpdateSuppressor(IDeviceModel deviceBeingSuppressed)
            {
                if (deviceBeingSuppressed == null)
                    throw new ArgumentNullException("deviceBeingSuppressed");

                _deviceBeingSuppressed = deviceBeingSuppressed as DeviceModel;
                if (_deviceBeingSuppressed == null)
                    return;

                _deviceBeingSuppressed._deviceStateUpdateTimer.Stop();
            }

            public void Dispose()
            {
                // Restarts the timer on dispose even if the device command threw, so polling
                // resumes and corrects the state that the command set early.
                if (_deviceBeingSuppressed != null)
                    _deviceBeingSuppressed._deviceStateUpdateTimer.Start();
            }
        }

        #endregion

        /// <summary>
        /// Calls the tick handler directly for an immediate first poll. The handler returns at its
        /// first await, and the timer is then started for the polls that follow.
        /// </summary>
        private void StartUpdateStateTimer()
        {
            DeviceStateUpdateTimer_OnTick(null, null);
            _deviceStateUpdateTimer.Start();
        }

        /// <summary>
        /// Marks the model disposed, unhooks and stops the timer, and drops both cached clients
        /// without closing them. Only the managed branch runs; disposing from a finaliser changes
        /// nothing here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hasBeenDisposed = true;
                _deviceStateUpdateTimer.Tick -= DeviceStateUpdateTimer_OnTick;
                _deviceStateUpdateTimer.Stop();
                _nteControlClient = null;
                _nteTransferClient = null;
            }
        }
    }
}
