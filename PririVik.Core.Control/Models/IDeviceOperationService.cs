/*
 * Starts thermostat, open and close operations on a device, each returning a model the caller
 * polls for progress.
 */
using PririVik.Core.Control.Models.Device;

namespace PririVik.Core.Control.Models {
    public interface IDeviceOperationService {

        IPollableDeviceOperationModel UpdateThermostatSetpointAsync(double temperature);
        IPollableDeviceOperationModel OpenAsync(double temperature, int timeout = -1);
        IPollableDeviceOperationModel CloseAsync();
    }
}
