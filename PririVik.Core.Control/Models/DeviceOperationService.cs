/*
 * Turns thermostat, drawer-open and drawer-close requests into Renletia action trees and runs each
 * on the wrapped IDeviceModel against its own temporary data storage. Each call returns a
 * PollableDeviceOperationModel. The public methods only assemble action objects.
 * ExecuteUsingTemporaryDataStorageAndCreatePoller owns the storage's life: it creates the storage,
 * hands it to Execute, and gives the poller a cleanup callback that finishes the operation,
 * finishes the storage and deletes its file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;
using PririVik.Core.Control;
using PririVik.Core.Control.Models.Device;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using BrinoZo.IO;

namespace PririVik.Core.Control.Models
{
    public class DeviceOperationService : IDeviceOperationService
    {
        /// <summary>
        /// Upper limit in °C for opening the drawer. It is checked against the requested
        /// temperature or, when none is given, against the device's current one.
        /// </summary>
        public const double MaximumTemperatureForTrayOpeningFromTÜV = 60;

        [NotNull]
        protected readonly IDeviceModel _device;

        [NotNull]
        private readonly IDataAccess _dataAccess = BrinoZoControlModule.Resolve<IDataAccess>();

        public DeviceOperationService([NotNull] IDeviceModel device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
        }

        [NotNull]
        public IPollableDeviceOperationModel UpdateThermostatSetpointAsync(double temperature)
        {
            // A single thermostat action serves as its own topmost action, with Timeout 0 and a
            // NaN ramp slope. The caption rounds to whole degrees, so 37.6 gives "Setting
            // temperature to 38°C".
            var setpointAction = new aThermostat
            {
                Caption = string.Format("Setting temperature to {0:00}°C", temperature),
                Tsp = temperature,
                Timeout = 0,
                RampSlope = double.NaN
            };

            return ExecuteUsingTemporaryDataStorageAndCreatePoller(setpointAction, new RenletiaBase[] {setpointAction});
        }

        [NotNull]
        public virtual IPollableDeviceOperationModel OpenAsync(double temperature, int timeout = -1)
        {
            // NaN fails this comparison, so a NaN request passes here and is checked by the next
            // condition.
            if (temperature > MaximumTemperatureForTrayOpeningFromTÜV)
            {
                throw new ArgumentOutOfRangeException("temperature");
            }

            // NaN means opening without a temperature step, so the device's current temperature
            // must then be at most 60.
            if (double.IsNaN(temperature) && _device.CurrentTemperature > MaximumTemperatureForTrayOpeningFromTÜV)
            {
                throw new Exception("Device too hot to open.");
            }

            // A zero timeout is rejected. The default -1 is passed unchanged to the thermostat
            // step.
            if (timeout == 0)
            {
                throw new ArgumentException("Non-blocking mode is not supported", "timeout");
            }

            var topmost = new aSeries {Caption = "Opening drawer", Tag = "OpenDrawer"};
            var openDrawerObjects = new List<RenletiaBase> {topmost};

            if (!double.IsNaN(temperature))
            {
                topmost.Caption += string.Format(" at {0:0.00}°C", temperature);

                // The optional thermostat step at index 0 runs before the handling step at index
                // 1. The handling step keeps index 1 even when this step is left out. A request of
                // 45 produces the caption "Opening drawer at 45.00°C".
                openDrawerObjects.Add(new aThermostat()
                {
                    ParentAction = topmost,
                    IndexOnParentAction = 0,
                    Tsp = temperature,
                    Timeout = timeout,
                    RampSlope = double.NaN
                });
            }

            openDrawerObjects.Add(new aHandling
            {
                ParentAction = topmost,
                IndexOnParentAction = 1,
                Operation = aHandling.Operations.RemoveSample
            });

            return ExecuteUsingTemporaryDataStorageAndCreatePoller(topmost, openDrawerObjects);
        }

        [NotNull]
        public virtual IPollableDeviceOperationModel CloseAsync()
        {
            var openAction = new aSeries {Caption = "Closing drawer", Tag = "CloseDrawer"};
            var closeHandling = new aHandling()
            {
                ParentAction = openAction,
                IndexOnParentAction = 0,
                Operation = aHandling.Operations.CloseGate
            };

            return ExecuteUsingTemporaryDataStorageAndCreatePoller(openAction, new RenletiaBase[] {openAction, closeHandling});
        }

        [NotNull]
        private IPollableDeviceOperationModel ExecuteUsingTemporaryDataStorageAndCreatePoller(
            aBase topmostAction,
            IEnumerable<RenletiaBase> objects)
        {
            var dataStorageFileName = TempUtils.GetTempFileName(true);
            var temporaryDataStorage = _dataAccess.CreateWithoutLocker(dataStorageFileName);

            TransferAndExecuteTemplateResult result;

            try
            {
                // The device writes this operation's results into the temporary storage passed
                // here.
                result = _device.Execute(temporaryDataStorage.DataStorage, topmostAction, objects);
            }
            catch
            {
                // ReSharper disable once MethodSupportsCancellation
                temporaryDataStorage.FinishAsync();
                // Finishing the storage is started without being awaited before the rethrow, so
                // the caller sees the original exception unchanged.
                throw;
            }

            // The cleanup runs in order: the operation first, then the storage it writes into,
            // then the file. A failed delete with an IOException is only logged as a warning, so
            // that case does not fault the cleanup.
            return new PollableDeviceOperationModel(temporaryDataStorage, _device, result, async operation =>
            {
                await operation.FinishAsync();

                // ReSharper disable once MethodSupportsCancellation
                await temporaryDataStorage.FinishAsync();

                try
                {
                    File.Delete(dataStorageFileName);
                }
                catch (IOException e)
                {
                    _logger.TraceData(TraceEventType.Warning, 0, e);
                }
            });
        }

        // Using the name the for Renletia.DataStorage static member because the logger should only be used by this class.
        // ReSharper disable once InconsistentNaming
        private static readonly TraceSource _logger = BrinoZoControlModule.Resolve<TraceSource>();
    }
}
