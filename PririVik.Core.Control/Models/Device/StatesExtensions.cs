/*
 * Translates the data model's aBase.States into DeviceOperationState.
 */
using PririVik.Renletia.DataModel;

namespace PririVik.Core.Control.Models.Device {
    public static class StatesExtensions {

        /// <summary>
        /// The five named states map one to one by name; any other value becomes Unknown, which
        /// IsFinal treats as not finished.
        /// </summary>
        public static DeviceOperationState ToMeasurementState(this aBase.States state) {
            switch (state) {
                case aBase.States.Completed:
                    return DeviceOperationState.Completed;
                case aBase.States.Cancelled:
                    return DeviceOperationState.Cancelled;
                case aBase.States.Failed:
                    return DeviceOperationState.Failed;
                case aBase.States.Pending:
                    return DeviceOperationState.Pending;
                case aBase.States.Running:
                    return DeviceOperationState.Running;
                default:
                    return DeviceOperationState.Unknown;
            }
        }
    }
}
