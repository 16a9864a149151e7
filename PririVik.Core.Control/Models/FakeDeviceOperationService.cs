/*
 * Simulates drawer and thermostat operations on a FakeDeviceModel without a device or data
 * storage. Each call returns an operation whose PollAsync waits a fixed delay, writes the result
 * into the fake model and reports Completed. Thermostat changes use FakeThermostatOperationModel,
 * and drawer moves use the nested TrayOperationModel.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PririVik.Core.Control.Models.Device;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using BrinoZo;
using BrinoZo.IO;
using Task = System.Threading.Tasks.Task;

namespace PririVik.Core.Control.Models
{
    /// <summary>
    ///   Fakes device operations, weep.
    /// </summary>
    public class FakeDeviceOperationService : IDeviceOperationService
    {
        [NotNull] private readonly FakeDeviceModel _device;

        public FakeDeviceOperationService([NotNull] FakeDeviceModel device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
        }

        public IPollableDeviceOperationModel UpdateThermostatSetpointAsync(double temperature)
        {
            return new FakeThermostatOperationModel(temperature, _device);
        }

        public IPollableDeviceOperationModel OpenAsync(double temperature, int timeout = -1)
        {
            // Temperature and timeout are ignored, and no temperature limit is checked.
            return new TrayOperationModel(true, _device);
        }

        public IPollableDeviceOperationModel CloseAsync()
        {
            return new TrayOperationModel(false, _device);
        }

        /// <summary>
        /// DataStorageFileName and TopmostAction are not assigned in this class, so they stay null.
        /// </summary>
        private class TrayOperationModel : IPollableDeviceOperationModel
        {
            private readonly bool _open;

            public TrayOperationModel(bool open, FakeDeviceModel deviceModel)
            {
                _open = open;
                _device = deviceModel;
                State = DeviceOperationState.Pending;
                // Device information is captured once, at construction.
                DeviceMeasured = new DeviceInformationModel(deviceModel);
            }

            public string DataStorageFileName { get; private set; }
            public aBase TopmostAction { get; private set; }

            private FakeDeviceModel _device;

            public DeviceOperationState State { get; private set; }

            public event EventHandler StateChanged;

            protected virtual void OnStateChanged()
            {
                EventHandler handler = StateChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }

            public IDeviceInformationModel DeviceMeasured { get; private set; }

            public Task UpdateMeasurementDataAsync()
            {
                return Task.FromResult(true);
            }

            /// <summary>
            /// A single poll completes the operation. IsBusy stays true for the one-second delay,
            /// the tray flag then takes the requested state, and State becomes Completed without
            /// StateChanged being raised. A second call repeats the delay and sets the same values.
            /// </summary>
            public async Task<IPollableDeviceOperationModel> PollAsync()
            {
                _device.IsBusy = true;
                await Task.Delay(TimeSpan.FromMilliseconds(1000));

                _device.IsTrayOpen = _open;
                State = DeviceOperationState.Completed;
                _device.IsBusy = false;
                return this;
            }

            public async Task FinishAsync()
            {
                // There is nothing to release; the method only yields.
                await Task.Yield();
            }
        }
    }
}
