/*
 * Keeps a collection of device models that are found in two ways: periodic WS-Discovery UDP
 * probes, or repeated polling of given host names on a fixed net.tcp endpoint. A dispatcher timer
 * drives auto-discovery. Each tick stops the timer, runs one 500 ms find, builds a model for each
 * unknown endpoint, filters it, adds it, and then restarts the timer. Every addition goes through
 * Add under _lock, which rejects models after disposal and models whose serial number is already
 * held. The discovery paths dispose the models they do not keep. Disposal stops auto-discovery,
 * cancels host polling, then disposes and clears every held model.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel.Types;

using BrinoZo;
using BrinoZo.Async;
using TaskExtensions = BrinoZo.Async.TaskExtensions;

namespace PririVik.Core.Control.Models.Device
{
    internal class DeviceManager : Disposable, IDeviceManager
    {
        #region private members
        private static readonly TraceSource _logger = BrinoZoControlModule.Resolve<TraceSource>();

        /// <summary>
        /// This timer also acts as the on/off switch: a non-null value is what
        /// IsAutoDiscoveryEnabled reports as enabled.
        /// </summary>
        private DispatcherTimer _discoveryUpdateTimer;
        private readonly object _lock = new object();
        /// <summary>
        /// Set at most once, and applied only to models found by UDP discovery; DiscoverDeviceOnce
        /// takes its own filter instead.
        /// </summary>
        private Func<IDeviceModel, bool> _deviceFilter;
        /// <summary>
        /// Points at the token source of the find that is in flight, so DisableAutoDiscovery can
        /// cancel it.
        /// </summary>
        private CancellationTokenSource _currentDiscoveryCancellationTokenSource;

        /// <summary>
        /// Probes for endpoints offering the INteControl contract, and each find collects responses
        /// for 500 ms.
        /// </summary>
        private readonly FindCriteria _findCriteria = new FindCriteria(typeof (INteControl))
        {
            Duration = TimeSpan.FromMilliseconds(500)
        };
        #endregion

        public DeviceManager()
        {
            // The read-only wrapper lets consumers observe changes, while only Add and Dispose
            // change the backing list.
            DeviceModels = new ReadOnlyObservableCollection<IDeviceModel>(_deviceModels);
        }

        #region Properties
        /// <summary>
        /// Handed to DeviceModel.CreateFromEndpointUri for each model this manager creates.
        /// </summary>
        public sAcquisitionMode.AcquisitionModes[] DisabledAcquisitionModesWhenCreatingDevices { get; set; }


        public ReadOnlyObservableCollection<IDeviceModel> DeviceModels { get; private set; }

        private readonly NoResetObservableCollection<IDeviceModel> _deviceModels = new NoResetObservableCollection<IDeviceModel>();

        public event EventHandler IsAutoDiscoveryEnabledChanged;

        public bool IsAutoDiscoveryEnabled { get { return _discoveryUpdateTimer != null; } }
        #endregion

        protected virtual void OnIsAutoDiscoveryEnabledChanged()
        {
            // Copies the handler to a local so an unsubscribe between the null check and the call
            // cannot null it.
            var handler = IsAutoDiscoveryEnabledChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        public void EnableAutoDiscovery()
        {
            EnableAutoDiscovery(null);
        }

        public void EnableAutoDiscovery(Func<IDeviceModel, bool> deviceFilter)
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                // A filter may be supplied once; later calls must pass null or the same delegate,
                // and any other delegate throws.
                if (_deviceFilter != null && deviceFilter != null && _deviceFilter != deviceFilter)
                    throw new ArgumentException("Changing the device filter is not supported", "deviceFilter");
                if (deviceFilter != null)
                    _deviceFilter = deviceFilter;
                // Already running: returns without a restart, though a first filter may have been
                // stored just above.
                if (IsAutoDiscoveryEnabled && _discoveryUpdateTimer != null)
                    return;

                // Ticks every 5 s at Background priority on the resolved Dispatcher.
                _discoveryUpdateTimer = new DispatcherTimer(DispatcherPriority.Background, BrinoZoControlModule.Resolve<Dispatcher>())
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _discoveryUpdateTimer.Tick += DiscoveryUpdateTimer_OnTick;

                // Runs a first pass immediately instead of waiting 5 s; the async handler returns
                // at its first await, so the timer is started while that pass may still be
                // running.
                DiscoveryUpdateTimer_OnTick(null, null);

                _discoveryUpdateTimer.Start();
                OnIsAutoDiscoveryEnabledChanged();
            }
        }


        public void DisableAutoDiscovery()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                if (!IsAutoDiscoveryEnabled)
                    return;

                // Nulling the field is what flips IsAutoDiscoveryEnabled; a pass in flight checks
                // it after each await and drops its results.
                _discoveryUpdateTimer.Stop();
                _discoveryUpdateTimer = null;

                try
                {
                    // Read into a local because DiscoverNewDevices resets the field; the source
                    // may already be disposed by its using block, which the catch absorbs.
                    var tokenSource = _currentDiscoveryCancellationTokenSource;
                    if (tokenSource != null)
                        tokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // nop
                }

                OnIsAutoDiscoveryEnabledChanged();
            }
        }

        public async Task DiscoverNewDevicesJustOnce(Func<IDeviceModel, bool> deviceFilter)
        {
            // Records whether this call turned discovery on, so that it only turns off what it
            // started.
            var discoveryWasEnabled = true;
            if (!IsAutoDiscoveryEnabled)
            {
                discoveryWasEnabled = false;
                EnableAutoDiscovery(deviceFilter);
            }

            // Two seconds gives the immediate first pass time to run; a pass still creating models
            // when discovery is disabled drops them.
            await Task.Delay(2000);

            if (!discoveryWasEnabled)
            {
                DisableAutoDiscovery();
            }
        }

        public bool DiscoverDeviceOnce(string hostName, Func<IDeviceModel, bool> deviceFilter)
        {
            var endpointUri = new Uri("net.tcp://" + hostName + ":9020/PririVik/NTE/NteControl");
            lock (_lock)
            {
                // A host already known counts as success, so the polling loop stops retrying it.
                if (DeviceModels.Any(model => model.OffersEndpoint(endpointUri)))
                    return true;
            }

            // Created outside the lock; a null result means creation failed and returns false, so
            // the caller retries.
            var deviceModel = DeviceModel.CreateFromEndpointUri(endpointUri, DisabledAcquisitionModesWhenCreatingDevices);
            if (deviceModel == null)
                return false;
            if (deviceFilter != null && !deviceFilter(deviceModel))
            {
                _logger.TraceInformation("Filtered out device discovered at {0}", endpointUri);
                deviceModel.Dispose();
                return false;
            }

            var added = false;
            // Add runs synchronously on the dispatcher thread, so observers of DeviceModels see
            // the change there; added is captured from the lambda.
            BrinoZoControlModule.Resolve<Dispatcher>().Invoke(new Action(() =>
            {
                added = Add(deviceModel);
            }));

            // A duplicate serial number or a disposed manager means the model is not kept, so it
            // is disposed here.
            if (added == false)
            {
                deviceModel.Dispose();
                return false;
            }

            return true;
        }

        private CancellationTokenSource _localDeviceCancellationTokenSource;

        public async Task StartAutoDiscoverSpecificDevicesAsync(Func<IDeviceModel, bool> deviceFilter, params string[] hostNames)
        {
            // Only one polling run per manager; the field is never reset, so later calls return at
            // once even after the first run ends.
            if (_localDeviceCancellationTokenSource != null)
                return;

            _localDeviceCancellationTokenSource = new CancellationTokenSource();

            var hosts = hostNames.ToList();

            _localDeviceDiscoverTask = Task.Run(async () =>
            {
                bool done;
                do
                {
                    // done stays true only if every host returned true in this pass; each pass
                    // retries all hosts, and those already known return true at once.
                    done = true;
                    foreach (var name in hosts)
                    {
                        done &= DiscoverDeviceOnce(name, deviceFilter);
                    }
                    // Waits 5 s between passes; cancelling during the wait throws
                    // TaskCanceledException, which ends the task and is swallowed below.
                    if (!done && !_localDeviceCancellationTokenSource.IsCancellationRequested)
                        await Task.Delay(TimeSpan.FromSeconds(5), _localDeviceCancellationTokenSource.Token);
                }
                while (!done && !Disposed && !_localDeviceCancellationTokenSource.IsCancellationRequested);
            });

            try
            {
                await _localDeviceDiscoverTask;
            }
            catch (Exception)
            {
                // nop
            }
        }

        private Task _localDeviceDiscoverTask;

        private void EndSpecificDeviceDiscovery()
        {
            _localDeviceCancellationTokenSource?.Cancel();

            try
            {
                if (_localDeviceDiscoverTask != null)
                    _localDeviceDiscoverTask.WaitWithPumping();
            }
            catch (AggregateException)
            {
                    //nop
            }
        }

        public bool AddDevice(IDeviceModel deviceModel)
        {
            // Null returns false before the lock, so it never reaches ThrowIfDisposed.
            if (deviceModel == null)
                return false;

            lock (_lock)
            {
                ThrowIfDisposed();
                return Add(deviceModel);
            }
        }

        /// <summary>
        /// Locks again even when AddDevice already holds _lock; Monitor locks are reentrant, so
        /// this does not block.
        /// </summary>
        private bool Add(IDeviceModel deviceModel)
        {
            lock (_lock)
            {
                // Returns false after disposal rather than throwing, so discovery paths still in
                // flight just dispose their model.
                if (Disposed)
                    return false;

                // Duplicates are judged by serial number, so one device reached through two
                // endpoints is kept only once.
                if (_deviceModels.All(otherDeviceModel => otherDeviceModel.SerialNumber != deviceModel.SerialNumber))
                {
                    _deviceModels.Add(deviceModel);
                    return true;
                }
                return false;
            }
        }

        private async Task DiscoverNewDevices()
        {
            _logger.TraceEvent(TraceEventType.Verbose, 0, "About to start discovering devices");
            // A new client is made for each pass and closed in the finally block.
            var discoveryClient = new DiscoveryClient(new UdpDiscoveryEndpoint());
            FindResponse findResponse;
            try
            {
                // The source is published in the field so DisableAutoDiscovery can cancel the
                // find, and the using block disposes it once the find ends.
                using (_currentDiscoveryCancellationTokenSource = new CancellationTokenSource())
                    findResponse = await discoveryClient.FindTaskAsync(_findCriteria, _currentDiscoveryCancellationTokenSource.Token);
                _currentDiscoveryCancellationTokenSource = null;
            }
            catch (CommunicationException ex)
            {
                _logger.TraceInformation("Error when discovering {0}", ex);
                return;
            }
            catch (SocketException ex)
            {
                _logger.TraceInformation("Error when discovering {0}", ex);
                return;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            finally
            {
                discoveryClient.Close();
            }

            // Discovery may have been disabled during the find, in which case the results are
            // dropped.
            if (!IsAutoDiscoveryEnabled)
                return;

            _logger.TraceEvent(TraceEventType.Verbose, 0, "Discovered {0} devices (endpoints)", findResponse.Endpoints.Count);
            foreach (var endpoint in findResponse.Endpoints)
            {
                DeviceModel deviceModel;
                {
                    lock (_lock)
                    {
                        // Skips endpoints already offered by a held model.
                        if (DeviceModels.Any(existingModel => existingModel.OffersEndpoint(endpoint.Address.Uri)))
                            continue;
                    }
                    _logger.TraceEvent(TraceEventType.Information, 0, "Discovered a new device at {0}", endpoint.Address.Uri);
                    var endpointClosure = endpoint;

                    // Creation runs on the thread pool, and the method then resumes on the
                    // caller's context.
                    deviceModel = await Task.Run(() => DeviceModel.CreateFromEndpointUri(endpointClosure.Address.Uri, DisabledAcquisitionModesWhenCreatingDevices));
                }
                // Checked again because creation can take long enough for discovery to be
                // disabled.
                if (!IsAutoDiscoveryEnabled)
                {
                    if (deviceModel != null)
                        deviceModel.Dispose();
                    return;
                }
                if (deviceModel == null)
                {
                    _logger.TraceEvent(TraceEventType.Information, 0, "Failed to create a DeviceModel instance for the device at {0}", endpoint.Address.Uri);
                    continue;
                }

                // The filter needs a built model, so a rejected model must be disposed.
                if (_deviceFilter != null && !_deviceFilter(deviceModel))
                {
                    _logger.TraceInformation("Filtered out device discovered at {0}", endpoint.Address.Uri);
                    deviceModel.Dispose();
                    continue;
                }

                if (!Add(deviceModel))
                {
                    deviceModel.Dispose();
                }
            }
        }

        private async void DiscoveryUpdateTimer_OnTick(object sender, EventArgs eventArgs)
        {
            // Stopping first prevents overlapping passes, so the next tick comes 5 s after this
            // pass ends.
            _discoveryUpdateTimer.Stop();
            if (!IsAutoDiscoveryEnabled)
                return;

            await DiscoverNewDevices();

            // Not restarted if discovery was disabled or the manager disposed while the pass ran.
            if (IsAutoDiscoveryEnabled && !Disposed)
                _discoveryUpdateTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                // A second Dispose throws.
                ThrowIfDisposed();
                // The finalizer path does nothing.
                if (!disposing)
                    return;
                _logger.TraceInformation("Disposing Device Manager");
                DisableAutoDiscovery();
            }

            // Called outside the lock because the polling task's DiscoverDeviceOnce takes _lock,
            // and waiting for it under the lock would block it.
            EndSpecificDeviceDiscovery();

            lock (_lock)
            {
                // Disposes every held model, then empties the list.
                foreach (var deviceModel in DeviceModels)
                {
                    deviceModel.Dispose();
                }
                _deviceModels.Clear();
                _logger.TraceInformation("Disposed Device Manager");
            }
        }
    }
}
