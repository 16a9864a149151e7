/*
 * Classifies DeviceOperationState values as finished or as ended without success.
 */
namespace PririVik.Core.Control.Models.Device {
    public static class DeviceOperationStateExtensions {

        /// <summary>
        /// True for Completed, Cancelled and Failed; Unknown, Pending and Running count as not yet
        /// finished.
        /// </summary>
        public static bool IsFinal(this DeviceOperationState state) {
            switch (state) {
                case DeviceOperationState.Completed:
                case DeviceOperationState.Cancelled:
                case DeviceOperationState.Failed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Like IsFinal, but Completed is excluded.
        /// </summary>
        public static bool IsCanceledOrFailed(this DeviceOperationState state) {
            return (state == DeviceOperationState.Cancelled || state == DeviceOperationState.Failed);
        }
    }
}
