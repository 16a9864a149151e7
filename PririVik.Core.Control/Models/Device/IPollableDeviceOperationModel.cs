/*
 * A device operation that can be polled for fresh state and knows its measured device.
 */
using System.Threading.Tasks;
using BrinoZo;

namespace PririVik.Core.Control.Models.Device {
    public interface IPollableDeviceOperationModel : IDeviceOperationModel, IAsyncFinishable {

        IDeviceInformationModel DeviceMeasured { get; }

        Task<IPollableDeviceOperationModel> PollAsync();
    }
}
