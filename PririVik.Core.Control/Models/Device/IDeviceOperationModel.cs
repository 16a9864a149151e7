using System;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// An operation running on a device, from the client's point of view. State moves towards one
    /// of the final states and StateChanged reports each step.
    /// </summary>
    public interface IDeviceOperationModel {

        string DataStorageFileName { get; }
        aBase TopmostAction { get; }
        /// <summary>
        /// Use IsFinal to decide when to stop waiting or polling.
        /// </summary>
        DeviceOperationState State { get; }

        event EventHandler StateChanged;

        /// <summary>
        /// Polls updated measurement data from the data storage on the device.
        /// </summary>
        Task UpdateMeasurementDataAsync();
    }
}
