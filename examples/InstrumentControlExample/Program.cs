// Console caller of 017 and 024: connects 017's DeviceModel to the instrument control service stand-in
// (stubs/NteControlServiceStandIn, started first as its own program) at the NteControl address in App.config,
// prints the device's info and temperature, sets the thermostat setpoint, shows 024's RealTimeTraceViewModel of
// each real-time trace while that runs, then opens and closes the drawer.
// Start: InstrumentControlExample.exe [port]; the port replaces the one in App.config (9020).
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ObdeNo;
using PririVik.Core.Control;
using PririVik.Core.Control.Models;
using PririVik.Core.Control.Models.Device;

namespace InstrumentControlExample
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // 017 polls the device and raises its events on a WPF dispatcher; a console program runs one on a thread.
            var dispatcher = StartDispatcher();
            BrinoZoControlModule.Initialize(dispatcher);

            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            var uri = client.Endpoints.Cast<ChannelEndpointElement>().Single(e => e.Name == "NetTcpBinding_INteControl").Address;
            if (args.Length > 0)
                uri = new UriBuilder(uri) { Port = int.Parse(args[0]) }.Uri;

            using (var device = DeviceModel.CreateFromEndpointUri(uri))
            {
                if (device == null)
                {
                    Console.WriteLine("No device answers at " + uri);
                    return;
                }
                Console.WriteLine("Device " + device.SerialNumber + ": " + device.DeviceType + ", " + device.NteVersion + ", MAC " + device.MacAddress);
                Console.WriteLine("Thermostat range " + device.ThermostatRange.Min + " to " + device.ThermostatRange.Max + " °C, acquisition modes " + string.Join(", ", device.AvailableAcquisitionModes));
                await Until(() => !double.IsNaN(device.CurrentTemperature));
                Console.WriteLine("Temperature " + device.CurrentTemperature + " °C, setpoint " + device.ThermostatSetpoint + " °C");

                var operations = new DeviceOperationService(device);
                device.EnablePollingOfRealtimeTraces = true;
                var setpoint = operations.UpdateThermostatSetpointAsync(37);
                // The device is running the operation: its polls fill the real-time traces.
                await Until(() => device.RealTimeTraceModels.Count > 0 && device.RealTimeTraceModels[0].RawTrace.Count >= 5);
                foreach (var trace in device.RealTimeTraceModels.ToList())
                {
                    var chart = new RealTimeTraceViewModel(trace);
                    Console.WriteLine("Real-time trace: " + chart.ChartTitle + ", " + chart.RenderableSeriesViewModels.Single().DataSeries.Count + " points");
                }
                await setpoint.PollAsync();
                await Until(() => !device.IsBusy && device.ThermostatSetpoint == 37);
                Console.WriteLine("Setpoint to 37 °C: " + setpoint.State + ", setpoint now " + device.ThermostatSetpoint + " °C");

                var open = operations.OpenAsync(double.NaN);
                await open.PollAsync();
                await Until(() => !device.IsBusy && device.IsTrayOpen == true);
                Console.WriteLine("Open drawer: " + open.State + ", drawer open " + device.IsTrayOpen);

                var close = operations.CloseAsync();
                await close.PollAsync();
                await Until(() => !device.IsBusy && device.IsTrayOpen == false);
                Console.WriteLine("Close drawer: " + close.State + ", drawer open " + device.IsTrayOpen);
            }
            dispatcher.InvokeShutdown();
        }

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; !condition(); i++)
            {
                if (i == 200)
                    throw new TimeoutException("The device did not get there within 10 s");
                await Task.Delay(50);
            }
        }

        private static Dispatcher StartDispatcher()
        {
            var ready = new ManualResetEventSlim();
            Dispatcher dispatcher = null;
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                // Awaits in dispatcher code resume on the dispatcher, as WPF arranges (Mono's Dispatcher.Run does not).
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(dispatcher));
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            return dispatcher;
        }

        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;
            public DispatcherContext(Dispatcher dispatcher) { _dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback callback, object state) => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => callback(state)));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
