using System.Threading.Tasks;

namespace BrinoZo
{
    /// <summary>
    /// Implemented by classes running tasks and need to provide a way to wait for their all tasks being
    /// executed before disposing.
    /// </summary>
    public interface IAsyncFinishable
    {
        /// <summary>
        /// A task to listen to to be notified when the computation engine has finished all tasks
        /// </summary>
        Task FinishAsync();
    }
}
