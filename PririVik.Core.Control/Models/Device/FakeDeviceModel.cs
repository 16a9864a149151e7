using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper;
using BrinoZo;
using BrinoZo.IO;

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// Never talks to hardware or a service; each value comes from the constructor, a caller's
    /// assignment or Execute.
    /// </summary>
    public class FakeDeviceModel : IDeviceModel {
        /// <summary>
        /// The one trace this model can show: ten random points built in the constructor, added to
        /// and removed from _realTimeTraceModels by EnablePollingOfRealtimeTraces.
        /// </summary>
        private readonly FakeRealTimeTrace _fakeTrace;
        private sDeviceType _deviceType;
        private string _serialNumber;
        private bool? _supportsDiscoveryScan;
        private uint _NumberOfChipSlots;
        private bool _IsConnected;
        private bool _IsBusy;
        private bool? _IsTrayOpen;
        private double _CurrentTemperature;
        private double _temperatureSetpoint;
        private bool _isTemperatureGood;
        private string _CurrentlyLoadedTopmostContainerSqlId;
        private string _topmostActionSqlId;
        private bool _EnablePollingOfRealtimeTraces;
        /// <summary>
        /// Only the EnablePollingOfRealtimeTraces setter changes this list; callers see it through
        /// the read-only RealTimeTraceModels wrapper.
        /// </summary>
        private readonly ObservableCollection<IRealTimeTraceModel> _realTimeTraceModels = new ObservableCollection<IRealTimeTraceModel>();
        /// <summary>
        /// Execute resets this just before it calls DownloadRemoteDataStorage; the time elapsed
        /// since then, multiplied by ReplaySpeed, sets how much of a recorded run is shown as
        /// finished.
        /// </summary>
        private DateTime _executeStartTime = DateTime.Now;

        /// <summary>
        /// Defaults go through the property setters, so change events run, though no handler can be
        /// subscribed yet. The setpoint stays 0 while the temperature becomes 25, so
        /// IsTemperatureGood starts false. ReplaySpeed 0 turns off trace trimming.
        /// </summary>
        public FakeDeviceModel() {
            ReplaySpeed = 0;
            DeviceType = sDeviceType.DeviceTypes.unknown;

            SerialNumber = "123456789012345";
            IsConnected = false;
            IsBusy = false;
            IsTrayOpen = false;
            CurrentTemperature = 25;
            NumberOfChipSlots = 4;
            TopmostContainerType = sContainerType.ContainerTypes.unknown;
            AvailableAcquisitionModes = Enumerable.Empty<sAcquisitionMode.AcquisitionModes>();

            var random = new Random();
            _fakeTrace = new FakeRealTimeTrace();
            // x runs from 0 to 9 and each y is a random value in [0, 1).
            _fakeTrace.RawTrace.AddRange(Enumerable.Range(0, 10).Select(i => new TfPoint<float, float>(i, (float) random.NextDouble())));

            // The wrapper is created once and reflects later Add and Remove calls on the backing
            // collection.
            RealTimeTraceModels = new ReadOnlyObservableCollection<IRealTimeTraceModel>(_realTimeTraceModels);
        }

        public sDeviceType DeviceType {
            get { return _deviceType; }
            set {
                // Compared by reference, so assigning an equal but separate sDeviceType instance
                // still replaces the field and raises DeviceTypeChanged.
                if (ReferenceEquals(_deviceType, value)) return;
                _deviceType = value;
                OnDeviceTypeChanged();
            }
        }
        public event EventHandler DeviceTypeChanged;
        protected virtual void OnDeviceTypeChanged() {
            // The delegate is copied into a local first, so a handler removed by another thread
            // between the null check and the call cannot cause a null call; the other On...Changed
            // methods use the same pattern.
            EventHandler handler = DeviceTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string SerialNumber {
            get { return _serialNumber; }
            set {
                if (_serialNumber == value) return;
                _serialNumber = value;
                OnSerialNumberChanged();
            }
        }
        public event EventHandler SerialNumberChanged;
        protected virtual void OnSerialNumberChanged() {
            EventHandler handler = SerialNumberChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fixed value; AsRenletiaDevice uses it to build the tDevice.
        /// </summary>
        public string MacAddress { get { return "000129519610"; } }

        public Version NteVersion { get { return new Version("6.6.6"); } }

        public bool? SupportsDiscoveryScan {
            get { return _supportsDiscoveryScan; }
            set {
                if (_supportsDiscoveryScan == value) return;
                _supportsDiscoveryScan = value;
                OnSupportsDiscoveryScanChanged();
            }
        }
        public event EventHandler SupportsDiscoveryScanChanged;
        protected virtual void OnSupportsDiscoveryScanChanged() {
            EventHandler handler = SupportsDiscoveryScanChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// These fixed values and auto-properties raise no change events, unlike the field-backed
        /// properties around them.
        /// </summary>
        public bool SupportsDrawerCommands { get { return true; } }
        public sContainerType TopmostContainerType { get; set; }
        public double? MaximalTemperatureRamp { get { return 7.0; } }
        public double[] TopmostContainerOrigin { get; set; }
        public IEnumerable<sAcquisitionMode.AcquisitionModes> AvailableAcquisitionModes { get; set; }
        public Range<double> ThermostatRange { get; set; }
        public event EventHandler SlotAllocationChanged;
        /// <summary>
        /// Raised only through Slot_OnLayoutChipChanged.
        /// </summary>
        protected virtual void OnSlotAllocationChanged() {
            var handler = SlotAllocationChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Forwards a layout change on a slot as SlotAllocationChanged, dropping the sender.
        /// </summary>
        private void Slot_OnLayoutChipChanged(object sender, EventArgs eventArgs) { OnSlotAllocationChanged(); }

        public event EventHandler NumberOfChipSlotsChanged;
        public uint NumberOfChipSlots {
            get { return _NumberOfChipSlots; }
            set {
                if (_NumberOfChipSlots == value) return;
                _NumberOfChipSlots = value;
                OnNumberOfChipSlotsChanged();
            }
        }
        protected virtual void OnNumberOfChipSlotsChanged() {
            EventHandler handler = NumberOfChipSlotsChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsConnectedChanged;
        public bool IsConnected {
            get { return _IsConnected; }
            set {
                if (_IsConnected == value) return;
                _IsConnected = value;
                OnIsConnectedChanged();
            }
        }
        protected virtual void OnIsConnectedChanged() {
            EventHandler handler = IsConnectedChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }
        public event EventHandler IsBusyChanged;
        public bool IsBusy {
            get { return _IsBusy; }
            set {
                if (_IsBusy == value) return;
                _IsBusy = value;
                OnIsBusyChanged();
            }
        }
        protected virtual void OnIsBusyChanged() {
            EventHandler handler = IsBusyChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsTrayOpenChanged;
        public bool? IsTrayOpen {
            get { return _IsTrayOpen; }
            set {
                if (_IsTrayOpen == value) return;
                _IsTrayOpen = value;
                OnIsTrayOpenChanged();
            }
        }
        protected virtual void OnIsTrayOpenChanged() {
            EventHandler handler = IsTrayOpenChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler CurrentTemperatureChanged;
        public double CurrentTemperature {
            get { return _CurrentTemperature; }
            set {
                // UpdateIsTemperatureGood runs before CurrentTemperatureChanged, so
                // IsTemperatureGoodChanged is raised first and handlers of this event already see
                // the new IsTemperatureGood.
                if (_CurrentTemperature == value) return;
                _CurrentTemperature = value;
                UpdateIsTemperatureGood();
                OnCurrentTemperatureChanged();
            }
        }
        protected virtual void OnCurrentTemperatureChanged() {
            var handler = CurrentTemperatureChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }
        public event EventHandler ThermostatSetpointChanged;
        public double ThermostatSetpoint {
            get { return _temperatureSetpoint; }
            set {
                if (_temperatureSetpoint == value) return;
                _temperatureSetpoint = value;
                // As with CurrentTemperature, IsTemperatureGood is recomputed before
                // ThermostatSetpointChanged is raised.
                UpdateIsTemperatureGood();
                OnTemperatureSetpointChanged();
            }
        }
        protected virtual void OnTemperatureSetpointChanged() {
            EventHandler handler = ThermostatSetpointChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsTemperatureGoodChanged;
        public bool IsTemperatureGood {
            get { return _isTemperatureGood; }
            // Private setter: only UpdateIsTemperatureGood writes this, whenever the temperature
            // or the setpoint changes.
            private set {
                if (_isTemperatureGood == value) return;
                _isTemperatureGood = value;
                OnIsTemperatureGoodChanged();
            }
        }
        protected virtual void OnIsTemperatureGoodChanged() {
            EventHandler handler = IsTemperatureGoodChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler CurrentlyLoadedTopmostContainerSqlIdChanged;
        public string CurrentlyLoadedTopmostContainerSqlId {
            get { return _CurrentlyLoadedTopmostContainerSqlId; }
            set {
                if (_CurrentlyLoadedTopmostContainerSqlId == value) return;
                _CurrentlyLoadedTopmostContainerSqlId = value;
                OnCurrentlyLoadedTopmostContainerSqlIdChanged();
            }
        }
        protected virtual void OnCurrentlyLoadedTopmostContainerSqlIdChanged() {
            var handler = CurrentlyLoadedTopmostContainerSqlIdChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public string TopmostActionSqlId {
            get { return _topmostActionSqlId; }
            // Only Execute assigns this, from FakeTopmostActionSqlIdSelector.
            private set {
                if (_topmostActionSqlId == value) return;
                _topmostActionSqlId = value;
                OnTopmostActionSqlIdChanged();
            }
        }
        public event EventHandler TopmostActionSqlIdChanged;
        protected virtual void OnTopmostActionSqlIdChanged() {
            EventHandler handler = TopmostActionSqlIdChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public ReadOnlyObservableCollection<IRealTimeTraceModel> RealTimeTraceModels { get; private set; }
        public event EventHandler EnablePollingOfRealtimeTracesChanged;
        public bool EnablePollingOfRealtimeTraces {
            get { return _EnablePollingOfRealtimeTraces; }
            set {
                if (_EnablePollingOfRealtimeTraces == value) return;
                _EnablePollingOfRealtimeTraces = value;
                // The event is raised before the trace is added or removed, so its handlers still
                // see the previous collection contents.
                OnFillRealTimeTracesChanged();
                if (_EnablePollingOfRealtimeTraces)
                    _realTimeTraceModels.Add(_fakeTrace);
                else
                    _realTimeTraceModels.Remove(_fakeTrace);
            }
        }
        protected virtual void OnFillRealTimeTracesChanged() {
            EventHandler handler = EnablePollingOfRealtimeTracesChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The tray state changes later on the dispatcher thread, not before this method returns;
        /// the delegate type is Func&lt;bool?&gt; because the assignment expression yields the new
        /// value.
        /// </summary>
        public void StartOpeningOrClosingTray(bool openIt) {
            BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(
                new Func<bool?>(() => IsTrayOpen = openIt));
        }
        /// <summary>
        /// Always reports success at once, while IsBusy is cleared later on the dispatcher.
        /// </summary>
        public bool CancelCurrentAction() {
            BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(
                new Func<bool?>(() => IsBusy = false));
            return true;
        }
        /// <summary>
        /// No endpoint is ever claimed by this model.
        /// </summary>
        public bool OffersEndpoint(Uri uri) {
            return false;
        }
        /// <summary>
        /// Called by Execute with the template objects as a list and must be set before then; it
        /// returns the path of a recorded data storage to replay.
        /// </summary>
        public Func<IEnumerable<RenletiaBase>, string> FakeRemoteFileNameSelector { get; set; }
        /// <summary>
        /// Also required by Execute; its result becomes TopmostActionSqlId and picks the action
        /// tree that CreateFileWithReplacedContainers copies.
        /// </summary>
        public Func<IEnumerable<RenletiaBase>, string> FakeTopmostActionSqlIdSelector { get; set; }

        /// <summary>
        /// Multiplier applied to wall-clock time when a download is trimmed; 0 or below returns the
        /// copied file unchanged.
        /// </summary>
        public int ReplaySpeed { get; set; }

        /// <summary>
        /// Copies the given file to a fresh temp path and returns that path. With ReplaySpeed above
        /// 0, each action that finished later than the replay window is cut short and saved into
        /// the copy.
        /// </summary>
        public string DownloadRemoteDataStorage(string remoteDataStorageFileName) {
            var path = TempUtils.GetTempFileName(true);
            File.Copy(remoteDataStorageFileName, path, true);
            if (ReplaySpeed > 0) {
                using (var dataStorage = RenletiaBase.DataStorage.Open(path)) {
                    var allObjects = dataStorage.GetInstances<aBase>(String.Empty);
                    // Example: 10 s since _executeStartTime at ReplaySpeed 6 gives a 60 s window,
                    // measured from the root action's UtcStarted.
                    var realTimeMust = TimeSpan.FromTicks((DateTime.Now - _executeStartTime).Ticks*ReplaySpeed);
                    // Single throws if the storage holds no action without a parent, or more than
                    // one.
                    var parentAction = allObjects.Single(action => null == action.ParentAction);
                    var end = parentAction.UtcStarted;
                    foreach (var a in allObjects) {
                        // Actions that finished inside the window stay as recorded.
                        if (a.UtcFinished - end <= realTimeMust) continue;
                        // Amount of time the a.Do should have taken according to replay speed
                        var adjustedDuration = end + realTimeMust - a.UtcStarted;
                        // adjustedDuration divided by realDuration is the share of the action the
                        // window covers; it is negative when the action starts after the window
                        // ends.
                        var realDuration = a.UtcFinished - a.UtcStarted;
                        var mCapScan = a as mCapScan;
                        if (null != mCapScan) {
                            // Example: adjustedDuration 30 s of a realDuration 120 s on a
                            // 400-point trace gives floor(0.25 × 400) = 100 points.
                            int fullSize =
                                (int)
                                System.Math.Floor(((double) adjustedDuration.Ticks/realDuration.Ticks)*
                                           mCapScan.CapScanTrace.Count);
                            // Clamps the count to [0, Count], so an action that starts after the
                            // window keeps an empty trace and a full-coverage value cannot exceed
                            // the list.
                            int limitedSize = System.Math.Max(0, System.Math.Min(fullSize, mCapScan.CapScanTrace.Count));
                            mCapScan.CapScanTrace =
                                new ListOfXyzfSingles(mCapScan.CapScanTrace.Take(limitedSize));
                        }
                        var mMST = a as mMst;
                        if (null != mMST) {
                            int fullSize =
                                (int)
                                System.Math.Floor(((double) adjustedDuration.Ticks/realDuration.Ticks)*mMST.MstTrace.Count);
                            int limitedSize = System.Math.Max(0, System.Math.Min(fullSize, mMST.MstTrace.Count));
                            mMST.MstTrace = new ListOfTfSingles(mMST.MstTrace.Take(limitedSize));
                        }
                        // Every action past the window is marked Completed and saved, whether or
                        // not it carries one of the two trace types.
                        a.State = aBase.States.Completed;
                        a.Save();
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Opens the recorded storage and matches its tray and child containers to
        /// targetTopmostContainer and that container's capillaries by index. It points each action
        /// under fakeTopmostActionSqlId at the matched target containers, then saves copies of
        /// those actions into a new temp storage and returns its path.
        /// </summary>
        protected virtual string CreateFileWithReplacedContainers(
            string fakeRemoteFileName,
            string fakeTopmostActionSqlId,
            tContainer targetTopmostContainer) {
            using (var dataStorage = RenletiaBase.DataStorage.Open(fakeRemoteFileName)) {
                var replacedContainers = new Dictionary<tContainer, tContainer>();

                // Exactly one root container whose exact type is tContainer (subclasses are
                // excluded by the GetType test) and whose caption is "Tray" must exist, or Single
                // throws.
                var srcTopmostContainer =
                    dataStorage
                        .GetInstances<tContainer>("ParentContainer IS NULL")
                        .Single(container => container.GetType() == typeof (tContainer) && container.Caption =="Tray");

                replacedContainers.Add(srcTopmostContainer, targetTopmostContainer);

                var srcChildContainers = srcTopmostContainer.GetAllChildContainers();
                // Only tCapillary children are kept, keyed by IndexOnParentContainer; duplicate
                // indices would make ToDictionary throw.
                var targetChildContainers = targetTopmostContainer
                    .GetAllChildContainers()
                    .Where(container => container is tCapillary)
                    .ToDictionary(child => child.IndexOnParentContainer);

                foreach (var srcChildContainer in srcChildContainers) {
                    // Stops the whole loop, not just this child: with 4 target capillaries
                    // (indices 0–3), the first source child with index 4 or more ends the mapping,
                    // and every child after it stays unmapped.
                    if (srcChildContainer.IndexOnParentContainer > targetChildContainers.Count - 1)
                        break;
                    var targetChildContainer = targetChildContainers[srcChildContainer.IndexOnParentContainer];
                    // The target capillary is re-parented to the target tray before it replaces
                    // the source child in the mapping.
                    targetChildContainer.ParentContainer = targetTopmostContainer;
                    replacedContainers.Add(srcChildContainer, targetChildContainer);
                }

                var allMeasurementInformationObjects =
                    dataStorage.Load_polymorphic<aBase>(fakeTopmostActionSqlId).GetAllChildActions();
                // Actions whose container is not in the mapping keep their original container.
                foreach (
                    var containerReferencingAction in
                        allMeasurementInformationObjects.Where(action => null != action.Container))
                {
                    if (replacedContainers.ContainsKey(containerReferencingAction.Container))
                        containerReferencingAction.Container = replacedContainers[containerReferencingAction.Container];
                }

                var fileToTransfer = TempUtils.GetTempFileName(true);
                // The copies are written in one transaction on a newly created storage and are
                // committed only after every action is saved.
                using (var target = RenletiaBase.DataStorage.Create(fileToTransfer))
                using (var scope = target.BeginTransaction()) {
                    foreach (var containerReferencingObject in allMeasurementInformationObjects)
                        scope.SaveCopy(containerReferencingObject);
                    
                    scope.CommitTransaction();
                }
                return fileToTransfer;
            }
        }

        /// <summary>
        /// Runs a template without a device. Drawer templates copy the recorded file and toggle
        /// IsTrayOpen after about 2 s. Other templates remap containers and set
        /// CurrentlyLoadedTopmostContainerSqlId. Both paths then trim the file, transfer its data
        /// into target, and report success.
        /// </summary>
        public TransferAndExecuteTemplateResult Execute(
            RenletiaBase.DataStorage target,
            aBase topmostAction,
            IEnumerable<RenletiaBase> genericTemplateObjects) {
            // The sequence is turned into a list once, so the selectors and the repeated OfType
            // queries all read the same built items.
            genericTemplateObjects = Enumerable.ToList(genericTemplateObjects);
            TopmostActionSqlId = FakeTopmostActionSqlIdSelector(genericTemplateObjects);
            var remoteFilename = FakeRemoteFileNameSelector(genericTemplateObjects);
            // The templates must hold exactly one aHandling; its container becomes the tray that
            // recorded containers are mapped onto.
            var targetTopmostContainer = genericTemplateObjects.OfType<aHandling>().Single().Container;

            string filenameOfDownloadedFile;
            // A series captioned "Opening drawer" or "Closing drawer" selects the tray simulation,
            // and the recorded file is copied without container mapping.
            if (genericTemplateObjects.OfType<aSeries>().Any(series => series.Caption == "Opening drawer" || series.Caption == "Closing drawer")) {
                filenameOfDownloadedFile = TempUtils.GetTempFileName(deleted:false);
                File.Copy(remoteFilename, filenameOfDownloadedFile, true);
                if (genericTemplateObjects.OfType<aSeries>().Any(series => series.Caption == "Opening drawer")) {
                    // On the dispatcher IsBusy is set, then a new thread waits 2000 ms and queues
                    // the tray change and IsBusy = false back onto the dispatcher, so property
                    // changes happen on the dispatcher thread.
                    BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(new Action(() => {
                                                                                                                   IsBusy = true;
                                                                                                                   var thread = new System.Threading.Thread(() => {
                                                                                                                                                        System.Threading.Thread.Sleep(2000);
                                                                                                                                                        BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(new Action(() => {
                                                                                                                                                                   IsTrayOpen = true;
                                                                                                                                                                   IsBusy = false;
                                                                                                                                                               }));
                                                                                                                                                    });
                                                                                                                   thread.Start();
                                                                                                               }));
                }
                else {
                    // Same sequence as the opening branch, ending with the tray closed.
                    BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(new Action(() => {
                                                                                                                IsBusy = true;
                                                                                                                var thread = new System.Threading.Thread(() => {
                                                                                                                                                     System.Threading.Thread.Sleep(2000);
                                                                                                                                                     BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(new Action(() => {
                                                                                                                                                                IsTrayOpen = false;
                                                                                                                                                                IsBusy = false;
                                                                                                                                                            }));
                                                                                                                                                 });
                                                                                                                thread.Start();
                                                                                                           }));
                }
            }
            else {
                // The loaded-container id is updated later on the dispatcher, after the remapped
                // file has been written.
                filenameOfDownloadedFile = CreateFileWithReplacedContainers(remoteFilename, TopmostActionSqlId, targetTopmostContainer);
                BrinoZoControlModule.Resolve<System.Windows.Threading.Dispatcher>().BeginInvoke(new Action(() => {
                                                                                                               CurrentlyLoadedTopmostContainerSqlId = targetTopmostContainer.SqlId;
                                                                                                           }));
            }
            
            // Because the start time is reset right here, elapsed time is almost zero at the
            // download below; with ReplaySpeed above 0, nearly every action that finished after
            // the root action started is cut to an almost empty trace.
            this._executeStartTime = DateTime.Now;
            var downloadedDataStorage = this.DownloadRemoteDataStorage(filenameOfDownloadedFile);
            // The downloaded data are written into the caller's storage in one transaction,
            // committed only if the transfer returns without throwing.
            using (var scope = target.BeginTransaction()) {
                PollableDeviceOperationModel.TransferMeasurementDataFromDownloadedDataStorageIntoProjectFile(TopmostActionSqlId, downloadedDataStorage, scope);
                scope.CommitTransaction();
            }
            // Success is always reported; DataStorageFileName is the prepared file passed to the
            // download, not the trimmed temp copy that DownloadRemoteDataStorage returns.
            return new TransferAndExecuteTemplateResult {
                Succeeded = true,
                DataStorageFileName = filenameOfDownloadedFile,
                TopmostActionSqlId = TopmostActionSqlId
            };
        }

        /// <summary>
        /// Runs the three-argument Execute, then hands the measurement this model, the prepared
        /// file name and the topmost action id.
        /// </summary>
        public void Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects,
                            PollableDeviceOperationModel measurement) {
            var result = Execute(target, topmostAction, objects);
            measurement.Attach(this, result.DataStorageFileName, result.TopmostActionSqlId);
        }

        /// <summary>
        /// The model holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
        private void UpdateIsTemperatureGood() {
            // Example: a temperature of 25.03 and a setpoint of 25 differ by 0.03, within the 0.05
            // tolerance passed here.
            IsTemperatureGood = BrinoZo.Math.EqualsWithEpsilon_Basic(CurrentTemperature, ThermostatSetpoint, 0.05);
        }

        /// <summary>
        /// Builds a data-model device from the fixed MacAddress and the current SerialNumber and
        /// DeviceType.
        /// </summary>
        public tDevice AsRenletiaDevice() {
            return new tDevice(MacAddress) {SerialNumber = SerialNumber, DeviceType = DeviceType};
        }
    }

    /// <summary>
    /// The base constructor runs first and sets its defaults; this constructor then overrides them
    /// with a connected device of a fixed type, its container layout, one acquisition mode and a
    /// thermostat range of 19 to 99.
    /// </summary>
    public class FakePrometheusPlexDeviceModel : FakeDeviceModel {
        public FakePrometheusPlexDeviceModel() {
            DeviceType = sDeviceType.DeviceTypes.PrometheusPlex;
            IsConnected = true;
            IsBusy = false;
            IsTrayOpen = false;
            SerialNumber = "Plex";
            SupportsDiscoveryScan = true;
            TopmostContainerOrigin = new[] {26.0, 0.0, 2.0};
            TopmostContainerType = sContainerType.ContainerTypes.Cc_Prom48;
            AvailableAcquisitionModes = new[] {sAcquisitionMode.AcquisitionModes.cTS_ms_ratio};
            ThermostatRange = new Range<double>(19, 99);
        }
    }
}
