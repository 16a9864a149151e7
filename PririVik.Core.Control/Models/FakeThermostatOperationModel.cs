/*
 * Simulates a thermostat change on a FakeDeviceModel. Construction stores the target and a
 * snapshot of the device information. PollAsync marks the device busy for half a second, then sets
 * both the setpoint and the current temperature to the target and reports Completed.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PririVik.Core.Control;
using PririVik.Core.Control.Models.Device;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using BrinoZo;
using BrinoZo.IO;

namespace PririVik.Core.Control.Models
{
    /// <summary>
    ///   Fake version of an operation that has only one topmost action
    ///   and where we can poll until that action is done.
    /// </summary>
    public class FakeThermostatOperationModel : IPollableDeviceOperationModel
    {
        private readonly double _thermostat;

        public FakeThermostatOperationModel(double thermostat, FakeDeviceModel deviceModel)
        {
            _thermostat = thermostat;
            _device = deviceModel;
            State = DeviceOperationState.Pending;
            DeviceMeasured = new DeviceInformationModel(deviceModel);
        }
        /// <summary>
        /// DataStorageFileName and TopmostAction are not assigned in this class, so they stay null.
        /// </summary>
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

        public Task UpdateMeasurementDataAsync()
        {
            return Task.FromResult(true);
        }

        public IDeviceInformationModel DeviceMeasured { get; private set; }

        public async Task<IPollableDeviceOperationModel> PollAsync()
        {
            _device.IsBusy = true;
            await Task.Delay(TimeSpan.FromMilliseconds(500));

            // The current temperature jumps straight to the target, so a target of 37 makes both
            // values 37 after one poll.
            _device.ThermostatSetpoint = _thermostat;
            _device.CurrentTemperature = _thermostat;
            // State changes here without StateChanged being raised.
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
