/*
 * Wraps a replaceable child IDeviceModel so that bindings can hold one stable object while the
 * real device model is swapped. Property reads forward to the child and return fixed fallbacks
 * while no child is set. Seven live change events of the child are relayed, and every change event
 * is raised on a swap. Operations such as Execute, Dispose and the tray commands are passed
 * straight to the child. Only two values live in the proxy itself: a remembered polling flag for
 * the no-child case and TopmostActionSqlId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Annotations;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;

namespace PririVik.Core.Control.Models.Device
{
    /// <summary>
    /// The proxy can manage a child device model and redirect all property accesses to it.
    /// This is useful if a property has to be kept while the device model is exchanged on the fly.
    /// 
    /// ATTENTION - The property EnablePollingOfRealtimeTraces cannot be combined with the
    /// scenario described above. Set it only on the childdevice.
    /// RealtimeTraceModels are forwarded but do not survive child replacement. Only use
    /// them within a lifespan of the child model.
    /// </summary>
    public class DeviceModelProxy : IDeviceModel
    {
        /// <summary>
        /// All forwarded state is read from this child, so assigning a new one changes every
        /// forwarded value at once.
        /// </summary>
        private IDeviceModel _childDeviceModel;
        /// <summary>
        /// The polling flag remembered while no child exists; null means it was never set without a
        /// child. Each newly registered child receives it. It is cleared only when the setter runs
        /// while a child is present.
        /// </summary>
        private bool? _NoChild_EnablePollingOfRealtimeTraces;
        /// <summary>
        /// Backing field of TopmostActionSqlId; this value is kept by the proxy and not read from
        /// the child.
        /// </summary>
        private string _topmostActionSqlId;

        [CanBeNull]
        public IDeviceModel ChildDeviceModel
        {
            get { return _childDeviceModel; }
            // A swap runs in a fixed order. Handlers are removed and events raised while the old
            // child is still in place, then the new child is stored, subscribed and announced, and
            // finally ChildDeviceModelChanged fires. Assigning the same instance does nothing, so
            // no events fire.
            set
            {
                if (!ReferenceEquals(_childDeviceModel, value))
                {
                    RegisterChildModel(false);
                    _childDeviceModel = value;
                    RegisterChildModel(true);
                    OnChildDeviceModelChanged();
                }
            }
        }

        public event EventHandler ChildDeviceModelChanged;
        protected virtual void OnChildDeviceModelChanged()
        {
            EventHandler handler = ChildDeviceModelChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds or removes the forwarding handlers on the current child and then raises the change
        /// events of the forwarded properties, so bindings re-read them. The setter calls it twice,
        /// so a swap between two non-null children raises each of these events twice: first while
        /// the old values are still visible, then with the new ones.
        /// </summary>
        private void RegisterChildModel(bool register)
        {
            // With no current child there is nothing to subscribe or unsubscribe, and the early
            // return also skips every change notification of that call.
            if (ChildDeviceModel == null) return;
            if (register)
            {
                ChildDeviceModel.IsConnectedChanged += ChildDeviceModelOnIsConnectedChanged;
                ChildDeviceModel.IsBusyChanged += ChildDeviceModelOnIsBusyChanged;
                ChildDeviceModel.IsTrayOpenChanged += ChildDeviceModelOnIsTrayOpenChanged;
                ChildDeviceModel.CurrentTemperatureChanged += ChildDeviceModelOnCurrentTemperatureChanged;
                ChildDeviceModel.ThermostatSetpointChanged += ChildDeviceModelOnThermostatSetpointChanged;
                ChildDeviceModel.IsTemperatureGoodChanged += ChildDeviceModelOnIsTemperatureGoodChanged;
                ChildDeviceModel.CurrentlyLoadedTopmostContainerSqlIdChanged +=
                    ChildDeviceModelOnCurrentlyLoadedTopmostContainerSqlIdChanged;

                // Applies a value that was set while no child existed. For example,
                // EnablePollingOfRealtimeTraces = true with no child, followed by assigning a
                // child, turns polling on in that child.
                if (_NoChild_EnablePollingOfRealtimeTraces != null)
                {
                    ChildDeviceModel.EnablePollingOfRealtimeTraces = _NoChild_EnablePollingOfRealtimeTraces.Value;
                }
            }
            else
            {
                ChildDeviceModel.IsConnectedChanged -= ChildDeviceModelOnIsConnectedChanged;
                ChildDeviceModel.IsBusyChanged -= ChildDeviceModelOnIsBusyChanged;
                ChildDeviceModel.IsTrayOpenChanged -= ChildDeviceModelOnIsTrayOpenChanged;
                ChildDeviceModel.CurrentTemperatureChanged -= ChildDeviceModelOnCurrentTemperatureChanged;
                ChildDeviceModel.ThermostatSetpointChanged -= ChildDeviceModelOnThermostatSetpointChanged;
                ChildDeviceModel.IsTemperatureGoodChanged -= ChildDeviceModelOnIsTemperatureGoodChanged;
                ChildDeviceModel.CurrentlyLoadedTopmostContainerSqlIdChanged -=
                    ChildDeviceModelOnCurrentlyLoadedTopmostContainerSqlIdChanged;
            }

            // This also announces properties that have no forwarding handler, such as DeviceType,
            // SerialNumber, the ranges and the trace models, and that is the only place they are
            // announced. TopmostActionSqlIdChanged is not raised here.
            OnDeviceTypeChanged();
            OnSerialNumberChanged();
            OnMacAddressChanged();
            OnTopmostContainerTypeChanged();
            OnAvailableAcquisitionModesChanged();
            OnThermostatRangeChanged();
            OnTopmostContainerOriginChanged();
            OnEnablePollingOfRealtimeTracesChanged();
            OnRealTimeTraceModelsChanged();
            OnIsConnectedChanged();
            OnIsBusyChanged();
            OnIsTrayOpenChanged();
            OnCurrentTemperatureChanged();
            OnThermostatSetpointChanged();
            OnIsTemperatureGoodChanged();
            OnCurrentlyLoadedTopmostContainerSqlIdChanged();
        }

        /// <summary>
        /// These handlers relay live changes of the child with the proxy as sender. Between swaps,
        /// only these seven properties are followed.
        /// </summary>
        private void ChildDeviceModelOnIsBusyChanged(object sender, EventArgs eventArgs)
        {
            OnIsBusyChanged();
        }

        private void ChildDeviceModelOnIsTrayOpenChanged(object sender, EventArgs eventArgs)
        {
            OnIsTrayOpenChanged();
        }

        private void ChildDeviceModelOnCurrentTemperatureChanged(object sender, EventArgs eventArgs)
        {
            OnCurrentTemperatureChanged();
        }

        private void ChildDeviceModelOnThermostatSetpointChanged(object sender, EventArgs eventArgs)
        {
            OnThermostatSetpointChanged();
        }

        private void ChildDeviceModelOnIsTemperatureGoodChanged(object sender, EventArgs eventArgs)
        {
            OnIsTemperatureGoodChanged();
        }

        private void ChildDeviceModelOnCurrentlyLoadedTopmostContainerSqlIdChanged(object sender, EventArgs eventArgs)
        {
            OnCurrentlyLoadedTopmostContainerSqlIdChanged();
        }

        private void ChildDeviceModelOnIsConnectedChanged(object sender, EventArgs eventArgs)
        {
            OnIsConnectedChanged();
        }

        #region IDeviceInformationModel implementation

        public sDeviceType DeviceType
        {
            // Like the placeholder strings below, this fallback keeps reads free of null checks
            // while no child is set.
            get { return ChildDeviceModel == null ? sDeviceType.Unknown : ChildDeviceModel.DeviceType; }
        }

        public event EventHandler DeviceTypeChanged;

        protected virtual void OnDeviceTypeChanged()
        {
            EventHandler handler = DeviceTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string SerialNumber
        {
            get { return ChildDeviceModel == null ? "No Child Serial" : ChildDeviceModel.SerialNumber; }
        }

        public event EventHandler SerialNumberChanged;

        protected virtual void OnSerialNumberChanged()
        {
            EventHandler handler = SerialNumberChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string MacAddress
        {
            get { return ChildDeviceModel == null ? "No Child Mac" : ChildDeviceModel.MacAddress; }
        }

        public event EventHandler MacAddressChanged;

        protected virtual void OnMacAddressChanged()
        {
            EventHandler handler = MacAddressChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public sContainerType TopmostContainerType
        {
            get
            {
                return ChildDeviceModel == null
                    ? sContainerType.ContainerTypes.unknown
                    : ChildDeviceModel.TopmostContainerType;
            }
        }

        public event EventHandler TopmostContainerTypeChanged;

        protected virtual void OnTopmostContainerTypeChanged()
        {
            EventHandler handler = TopmostContainerTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Version 0.0 stands for no child; there is no change event for this value.
        /// </summary>
        public Version NteVersion
        {
            get { return ChildDeviceModel == null ? new Version(0, 0) : ChildDeviceModel.NteVersion; }
        }

        /// <summary>
        /// These two answers do not depend on the child. Discovery scan is reported as false rather
        /// than null, and drawer commands are reported as supported.
        /// </summary>
        public bool? SupportsDiscoveryScan
        {
            get { return false; }
        }

        public bool SupportsDrawerCommands
        {
            get { return true; }
        }

        public IEnumerable<sAcquisitionMode.AcquisitionModes> AvailableAcquisitionModes
        {
            get
            {
                // Without a child an empty array is returned, so callers can enumerate without a
                // null check.
                return ChildDeviceModel == null
                    ? new sAcquisitionMode.AcquisitionModes[] {}
                    : ChildDeviceModel.AvailableAcquisitionModes;
            }
        }

        public event EventHandler AvailableAcquisitionModesChanged;

        protected virtual void OnAvailableAcquisitionModesChanged()
        {
            EventHandler handler = AvailableAcquisitionModesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public Range<double> ThermostatRange
        {
            // Both bounds are NaN without a child, so any comparison against them is false.
            get { return ChildDeviceModel == null ? new Range<double>(double.NaN, double.NaN) : ChildDeviceModel.ThermostatRange; }
        }

        public double? MaximalTemperatureRamp
        {
            // MaximalTemperatureRamp has no change event of its own; it is read again only when
            // ThermostatRangeChanged or other code prompts it.
            get { return ChildDeviceModel == null ? null : ChildDeviceModel.MaximalTemperatureRamp; }
        }

        public event EventHandler ThermostatRangeChanged;

        protected virtual void OnThermostatRangeChanged()
        {
            EventHandler handler = ThermostatRangeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double[] TopmostContainerOrigin
        {
            // new double[2] yields the origin {0, 0}, as a fresh array on each read.
            get { return ChildDeviceModel == null ? new double[2] : ChildDeviceModel.TopmostContainerOrigin; }
        }

        public event EventHandler TopmostContainerOriginChanged;

        protected virtual void OnTopmostContainerOriginChanged()
        {
            EventHandler handler = TopmostContainerOriginChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion IDeviceInformationModel implementation

        #region IDeviceModel implementation

        public bool IsConnected
        {
            // With no child the proxy reports connected because of the ||, while IsBusy and
            // IsTemperatureGood report false.
            get { return ChildDeviceModel == null || ChildDeviceModel.IsConnected; }
        }

        public event EventHandler IsConnectedChanged;

        protected virtual void OnIsConnectedChanged()
        {
            EventHandler handler = IsConnectedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsBusy
        {
            get { return ChildDeviceModel != null && ChildDeviceModel.IsBusy; }
        }

        public event EventHandler IsBusyChanged;

        protected virtual void OnIsBusyChanged()
        {
            EventHandler handler = IsBusyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool? IsTrayOpen
        {
            // null here means the tray state is unknown because there is no child.
            get { return ChildDeviceModel != null ? ChildDeviceModel.IsTrayOpen : null; }
        }

        public event EventHandler IsTrayOpenChanged;

        protected virtual void OnIsTrayOpenChanged()
        {
            EventHandler handler = IsTrayOpenChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double CurrentTemperature
        {
            // Without a child the current temperature reads -274 and the setpoint reads 274.
            get { return ChildDeviceModel == null ? -274d : ChildDeviceModel.CurrentTemperature; }
        }

        public event EventHandler CurrentTemperatureChanged;

        protected virtual void OnCurrentTemperatureChanged()
        {
            EventHandler handler = CurrentTemperatureChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double ThermostatSetpoint
        {
            get { return ChildDeviceModel == null ? 274d : ChildDeviceModel.ThermostatSetpoint; }
        }

        public event EventHandler ThermostatSetpointChanged;

        protected virtual void OnThermostatSetpointChanged()
        {
            EventHandler handler = ThermostatSetpointChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsTemperatureGood
        {
            get { return ChildDeviceModel != null && ChildDeviceModel.IsTemperatureGood; }
        }

        public event EventHandler IsTemperatureGoodChanged;

        protected virtual void OnIsTemperatureGoodChanged()
        {
            EventHandler handler = IsTemperatureGoodChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string CurrentlyLoadedTopmostContainerSqlId
        {
            get { return ChildDeviceModel == null ? "No child sqlID" : ChildDeviceModel.CurrentlyLoadedTopmostContainerSqlId; }
        }

        public event EventHandler CurrentlyLoadedTopmostContainerSqlIdChanged;

        protected virtual void OnCurrentlyLoadedTopmostContainerSqlIdChanged()
        {
            EventHandler handler = CurrentlyLoadedTopmostContainerSqlIdChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool EnablePollingOfRealtimeTraces
        {
            get
            {
                // Without a child this returns the remembered value, or false if none was stored.
                return ChildDeviceModel == null
                    ? _NoChild_EnablePollingOfRealtimeTraces != null && _NoChild_EnablePollingOfRealtimeTraces.Value
                    : ChildDeviceModel.EnablePollingOfRealtimeTraces;
            }
            // Without a child the value is only remembered for the next child. With a child it
            // goes straight to the child and the remembered value is dropped, so a later swap
            // keeps whatever the new child already has. The setter itself raises no
            // EnablePollingOfRealtimeTracesChanged.
            set
            {
                if (ChildDeviceModel == null)
                {
                    _NoChild_EnablePollingOfRealtimeTraces = value;
                }
                else
                {
                    _NoChild_EnablePollingOfRealtimeTraces = null;
                    ChildDeviceModel.EnablePollingOfRealtimeTraces = value;
                }
            }
        }

        public event EventHandler EnablePollingOfRealtimeTracesChanged;

        protected virtual void OnEnablePollingOfRealtimeTracesChanged()
        {
            EventHandler handler = EnablePollingOfRealtimeTracesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string TopmostActionSqlId
        {
            get { return _topmostActionSqlId; }
            private set
            {
                // The event fires only when the string value actually differs.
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
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public ReadOnlyObservableCollection<IRealTimeTraceModel> RealTimeTraceModels
        {
            get
            {
                // Without a child a new empty read-only collection is built on every read, so two
                // reads never return the same instance. With a child, the child's own collection
                // is returned, and a holder keeps that old collection after a swap.
                if (ChildDeviceModel == null)
                    return new ReadOnlyObservableCollection<IRealTimeTraceModel>(
                        new ObservableCollection<IRealTimeTraceModel>());
                return ChildDeviceModel.RealTimeTraceModels;
            }
        }

        public event EventHandler RealTimeTraceModelsChanged;

        protected virtual void OnRealTimeTraceModelsChanged()
        {
            EventHandler handler = RealTimeTraceModelsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method and the operations below forward to ChildDeviceModel without a null check,
        /// so they require a child to be set.
        /// </summary>
        public void StartOpeningOrClosingTray(bool openIt)
        {
            ChildDeviceModel.StartOpeningOrClosingTray(openIt);
        }

        public bool CancelCurrentAction()
        {
            return ChildDeviceModel.CancelCurrentAction();
        }

        public string DownloadRemoteDataStorage(string remoteDataStorageFileName)
        {
            return ChildDeviceModel.DownloadRemoteDataStorage(remoteDataStorageFileName);
        }

        public bool OffersEndpoint(Uri uri)
        {
            return ChildDeviceModel.OffersEndpoint(uri);
        }

        public TransferAndExecuteTemplateResult Execute(RenletiaBase.DataStorage target, aBase topmostAction,
            IEnumerable<RenletiaBase> objects)
        {
            return ChildDeviceModel.Execute(target, topmostAction, objects);
        }

        public void Execute(RenletiaBase.DataStorage target, aBase topmostAction, IEnumerable<RenletiaBase> objects,
            PollableDeviceOperationModel measurement)
        {
            ChildDeviceModel.Execute(target, topmostAction, objects, measurement);
        }

        public void Dispose()
        {
            // Only the child is disposed; the proxy keeps its reference and its event
            // subscriptions.
            ChildDeviceModel.Dispose();
        }

        #endregion IDeviceModel implementation

        public tDevice AsRenletiaDevice()
        {
            return ChildDeviceModel.AsRenletiaDevice();
        }
    }
}
