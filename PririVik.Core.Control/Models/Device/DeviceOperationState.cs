/*
 * Lifecycle states of a device operation; Unknown is the fallback.
 */
namespace PririVik.Core.Control.Models.Device {
    public enum DeviceOperationState {
        Unknown,
        Completed,
        Pending,
        Running,
        Cancelled,
        Failed
    }
}
