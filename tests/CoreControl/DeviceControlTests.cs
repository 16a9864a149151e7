/*
 * Drives the device model against a StandInDevice served over net.tcp. The tests cover connecting
 * and reading device information, transferring and running a template, real-time traces and
 * cancel, thermostat setpoints, loss of the service, disposal during a poll and a rejected
 * template. DeviceFixture is shared by the test class through IClassFixture: it starts one
 * dispatcher thread, initializes the control module with it, reads the client endpoint from the
 * config and runs one warm-up exchange. Each test starts its own host on a free port with a
 * distinct serial, connects a DeviceModel to it, and waits for asynchronous state with Until.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NteControlServiceStandIn;
using PririVik.Core.Control;
using PririVik.Core.Control.Models;
using PririVik.Core.Control.Models.Device;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using Xunit;

namespace Tests.CoreControl
{
    /// <summary>One dispatcher thread and module for all device tests; the device address comes from the config.</summary>
    public class DeviceFixture : IDisposable
    {
        /// <summary>
        /// Dispatcher of the background thread started in the constructor; the control module is
        /// initialized with it.
        /// </summary>
        public readonly Dispatcher Dispatcher;
        /// <summary>
        /// Address of the NetTcpBinding_INteControl client endpoint; StartDevice keeps its scheme,
        /// host and path and replaces only the port.
        /// </summary>
        public readonly Uri ControlUri;
        /// <summary>
        /// Root for each host's data folder and for the project databases; removed in Dispose.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cc_" + Guid.NewGuid().ToString("N"));

        public DeviceFixture()
        {
            // Mono's net.tcp client and service block a pool thread per call and per open session.
            ThreadPool.SetMinThreads(32, 32);
            // The constructor waits on this until the new thread has captured its dispatcher, so
            // the Dispatcher field is never set from a null local.
            var ready = new ManualResetEventSlim();
            Dispatcher dispatcher = null;
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                // As on a WPF UI thread, awaits in dispatcher code resume on the dispatcher (Mono's Dispatcher.Run sets no
                // context and its DispatcherSynchronizationContext is not implemented).
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(dispatcher));
                ready.Set();
                // Run pumps the queue until InvokeShutdown in Dispose; IsBackground keeps this
                // thread from holding the process open.
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            Dispatcher = dispatcher;
            BrinoZoControlModule.Initialize(Dispatcher);
            // Reads the WCF client section, so the tests use the same endpoint that the named
            // ChannelFactory is built from.
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            ControlUri = client.Endpoints.Cast<ChannelEndpointElement>().Single(e => e.Name == "NetTcpBinding_INteControl").Address;
            // Mono finds an endpoint's contract by scanning the types of the loaded assemblies until it meets it; an
            // assembly with WPF types (BrinoZo, ...) cannot load there and throws once, after which Mono skips it.
            for (var i = 0; i < AppDomain.CurrentDomain.GetAssemblies().Length; i++)
                try { new ChannelFactory<INteControl>("NetTcpBinding_INteControl").Abort(); break; } catch (System.Reflection.ReflectionTypeLoadException) { }
            // Mono compiles the WCF and storage paths on first use, which can outlast the 5 s DeviceModel allows a
            // transfer: one exchange with a stand-in device keeps that out of the tests.
            using (StartDevice("warm-up", out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                // The warm-up project is created without a file lock and finished once the
                // exchange is over.
                var project = BrinoZoControlModule.Resolve<IDataAccess>().CreateWithoutLocker(Path.Combine(Folder, "warm-up.ntdb"));
                var series = new aSeries();
                // Any exception from the warm-up run is ignored; the exchange only needs to have
                // happened once.
                try { device.Execute(project.DataStorage, series, new RenletiaBase[] { series }); } catch (Exception) { }
                project.FinishAsync().Wait();
            }
        }

        /// <summary>Starts a stand-in device at the configured host on a free port; uri is its NteControl endpoint.</summary>
        public NteControlServiceHost StartDevice(string serial, out Uri uri)
        {
            // Binding a listener to port 0 makes the OS choose a free port; the port is read and
            // the listener stopped so the host can bind it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            uri = new UriBuilder(ControlUri) { Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port }.Uri;
            probe.Stop();
            // The capabilities the device reports and the tests check back, e.g. a setpoint range
            // of 15 to 95 and the two acquisition modes.
            var info = new DeviceInfo
            {
                SerialNumber = serial, MacAddress = "0001295196AA", NteVersion = "NTE v2.3.1",
                DeviceTypeSqlId = "PrometheusPlex", TopmostContainerTypeSqlId = "Cc_Prom48",
                AvailableAcquisitionModeSqlIds = new[] { "cTS_ms_ratio", "cR" },
                ThermostatSetpointMin = 15, ThermostatSetpointMax = 95, TopmostContainerPositionCoordinates = new[] { 26.0, 0, 2 }
            };
            // Cuts the URI before its last '/', so the host is given a base address without the
            // final path segment.
            var baseUri = new Uri(uri.ToString().Substring(0, uri.ToString().LastIndexOf('/')));
            // The host uses the binding of the same config endpoint as the client, so both sides
            // use one binding.
            return new NteControlServiceHost(new StandInDevice(info, Path.Combine(Folder, serial)), baseUri, new ChannelFactory<INteControl>("NetTcpBinding_INteControl").Endpoint.Binding);
        }

        /// <summary>
        /// Posts continuations to the dispatcher queue, so an await started on the dispatcher
        /// thread resumes there; CreateCopy can return this instance because the only state is the
        /// dispatcher.
        /// </summary>
        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;
            public DispatcherContext(Dispatcher dispatcher) { _dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback callback, object state) => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => callback(state)));
            public override SynchronizationContext CreateCopy() => this;
        }

        public void Dispose()
        {
            // Ends the dispatcher loop and with it the background thread; removing the folder
            // tolerates files still in use.
            Dispatcher.InvokeShutdown();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class DeviceControlTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture _f;
        public DeviceControlTests(DeviceFixture f) { _f = f; }

        /// <summary>
        /// Checks up to 200 times, 50 ms apart (about 10 s), then asserts once more, so a condition
        /// that never held fails the test.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Each call gets a unique database file under the fixture folder, created without a lock.
        /// </summary>
        private IDataStorageWrapper NewProject() =>
            BrinoZoControlModule.Resolve<IDataAccess>().CreateWithoutLocker(Path.Combine(_f.Folder, Guid.NewGuid().ToString("N") + ".ntdb"));

        /// <summary>A measurement template: load a container, reach a temperature.</summary>
        private static List<RenletiaBase> Template(out aSeries series, out tContainer container)
        {
            // The series is the entry point passed to Execute; the container, the series and its
            // two child actions are sent together.
            series = new aSeries { Caption = "MST", Tag = "Measurement" };
            container = new tContainer { Caption = "chip", ContainerType = sContainerType.ContainerTypes.Cc_Prom48 };
            // The handling step at index 0 loads the container, and the thermostat step at index 1
            // sets 30 degrees.
            return new List<RenletiaBase>
            {
                container, series,
                new aHandling { ParentAction = series, IndexOnParentAction = 0, Operation = aHandling.Operations.InsertKnownSample, Container = container },
                new aThermostat { ParentAction = series, IndexOnParentAction = 1, Tsp = 30, RampSlope = double.NaN }
            };
        }

        [Fact]
        public async Task ConnectsAndReadsDeviceInformationAndOperationState()
        {
            // A distinct serial per test gives each host its own data folder under the fixture.
            using (_f.StartDevice("SN-1", out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri, sAcquisitionMode.AcquisitionModes.cR))
            {
                Assert.Equal("SN-1", device.SerialNumber);
                Assert.Equal(sDeviceType.DeviceTypes.PrometheusPlex, (sDeviceType.DeviceTypes)device.DeviceType);
                Assert.Equal(new Version(2, 3, 1), device.NteVersion);
                Assert.True(device.SupportsDiscoveryScan);
                Assert.Equal(new[] { sAcquisitionMode.AcquisitionModes.cTS_ms_ratio }, device.AvailableAcquisitionModes.ToArray()); // cR disabled
                Assert.Equal(95, device.ThermostatRange.Max);
                // State polling must deliver a current temperature of 25 before the state flags
                // are checked.
                await Until(() => device.CurrentTemperature == 25);
                Assert.True(device.IsConnected);
                Assert.False(device.IsBusy);
                Assert.False(device.IsTrayOpen);
                Assert.True(device.IsTemperatureGood);
            }
        }

        [Fact]
        public async Task TransfersAndExecutesTemplateAndPollsItToItsEnd()
        {
            using (_f.StartDevice("SN-2", out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                var project = NewProject();
                var objects = Template(out var series, out var container);
                // Execute transfers the template and starts it; the operation model built from the
                // result then tracks it.
                var result = device.Execute(project.DataStorage, series, objects);
                Assert.True(result.Succeeded);
                var operation = new PollableDeviceOperationModel(project, device, result);
                Assert.Equal(DeviceOperationState.Pending, operation.State);

                await operation.PollAsync();

                Assert.Equal(DeviceOperationState.Completed, operation.State);
                Assert.True(operation.IsFinal);
                // The end states are checked in the project database, for the series and for each
                // of its child actions.
                var stored = project.DataStorage.Load_polymorphic<aBase>(series.SqlId);
                Assert.Equal(aBase.States.Completed, stored.State);
                Assert.All(stored.GetAllChildActions(), a => Assert.Equal(aBase.States.Completed, a.State));
                Assert.NotNull(project.DataStorage.Load_polymorphic<tContainer>(container.SqlId)); // container of the finished load step
                // The device reflects both steps: setpoint 30 from the thermostat action and the
                // container from the handling action as loaded.
                await Until(() => device.ThermostatSetpoint == 30 && device.CurrentlyLoadedTopmostContainerSqlId == container.SqlId);
                await project.FinishAsync();
            }
        }

        [Fact]
        public async Task RealTimeTraceReceivesPointsWhileRunningAndCancelEndsTheOperation()
        {
            using (_f.StartDevice("SN-3", out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                // Turned on before Execute, so traces of this run are polled.
                device.EnablePollingOfRealtimeTraces = true;
                var project = NewProject();
                var objects = Template(out var series, out _);
                var result = device.Execute(project.DataStorage, series, objects);
                var operation = new PollableDeviceOperationModel(project, device, result);

                // Waits for one trace with at least three points, enough to compare its first and
                // last times.
                await Until(() => device.RealTimeTraceModels.Count == 1 && device.RealTimeTraceModels[0].RawTrace.Count >= 3);
                var trace = device.RealTimeTraceModels[0];
                Assert.Equal(TraceTypes.TemperatureOverTime, trace.TraceType);
                Assert.Equal("MST", trace.CaptionMain);
                Assert.True(trace.RawTrace.Last().T > trace.RawTrace.First().T);

                // Cancel is only attempted once the operation reports that it can be cancelled.
                await Until(() => operation.IsCancelable);
                await operation.CancelAsync();
                await operation.PollAsync();
                Assert.Equal(DeviceOperationState.Cancelled, operation.State);
                // After the cancel, the device goes idle and its trace list is emptied.
                await Until(() => !device.IsBusy && device.RealTimeTraceModels.Count == 0);
                await project.FinishAsync();
            }
        }

        /// <summary>
        /// 37 lies inside the reported range of 15 to 95 and becomes the setpoint; 120 lies above
        /// it, so the operation fails and the setpoint stays at 25.
        /// </summary>
        [Theory]
        [InlineData(37, DeviceOperationState.Completed, 37)]
        [InlineData(120, DeviceOperationState.Failed, 25)] // above the device's setpoint range: the step fails
        public async Task ThermostatOperationSetsTheSetpointOrFails(double temperature, DeviceOperationState expected, double setpointAfter)
        {
            // The temperature is part of the serial, so each case gets its own host folder.
            using (_f.StartDevice("SN-4-" + temperature, out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                // Starting from the known setpoint 25 lets the failing case show that it did not
                // change.
                await Until(() => device.ThermostatSetpoint == 25);
                var operation = new DeviceOperationService(device).UpdateThermostatSetpointAsync(temperature);

                await operation.PollAsync();

                Assert.Equal(expected, operation.State);
                await Until(() => !device.IsBusy && device.ThermostatSetpoint == setpointAfter);
            }
        }

        [Fact]
        public async Task LosingTheServiceDisconnectsTheDevice()
        {
            // Kept out of a using block because the test disposes the host itself to cut the
            // connection.
            var host = _f.StartDevice("SN-5", out var uri);
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                await Until(() => device.CurrentTemperature == 25);
                host.Dispose();

                await Until(() => !device.IsConnected);
                // With the service gone, the download returns null while Execute throws the
                // message checked below.
                Assert.Null(device.DownloadRemoteDataStorage("DLS_Id_001.renletia"));
                var error = Assert.Throws<Exception>(() => device.Execute(null, null, new RenletiaBase[0]));
                Assert.Equal("Device is currently not reachable", error.Message);
            }
        }

        [Fact]
        public async Task DisposedWhileAPollIsInFlightTheDeviceDoesNotStartItsTimerAgain()
        {
            using (_f.StartDevice("SN-7", out var uri))
            {
                var device = DeviceModel.CreateFromEndpointUri(uri);
                // Reads the model's private timer by reflection so the test can attach to its Tick
                // event.
                var timer = (DispatcherTimer)typeof(DeviceModel).GetField("_deviceStateUpdateTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
                var disposed = new TaskCompletionSource<bool>();
                // Runs after the model's own tick handler, which has stopped the timer and awaits its poll.
                timer.Tick += (sender, args) =>
                {
                    // Tick can fire again before the dispose takes effect; this guard keeps
                    // Dispose and SetResult to one call, since a second SetResult would throw
                    // InvalidOperationException.
                    if (disposed.Task.IsCompleted) return;
                    device.Dispose();
                    disposed.SetResult(true);
                };
                await disposed.Task;

                // The poll in flight comes back meanwhile; the timer stays stopped.
                for (var i = 0; i < 20; i++)
                {
                    // About one second in all (20 × 50 ms), during which the returning poll must
                    // not re-enable the timer.
                    await Task.Delay(50);
                    Assert.False(timer.IsEnabled);
                }
            }
        }

        [Fact]
        public void TemplateTheDeviceCannotRunFailsTheExecution()
        {
            using (_f.StartDevice("SN-6", out var uri))
            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                var objects = Template(out _, out _);
                // An entry point that is not part of the objects list.
                var notInTemplate = new aSeries { Caption = "elsewhere" };

                var error = Assert.Throws<Exception>(() => device.Execute(NewProject().DataStorage, notInTemplate, objects));

                // The message prefix names the entry-point problem.
                Assert.StartsWith("Failed to transfer and execute measurement template: Entry point", error.Message);
            }
        }
    }
}
