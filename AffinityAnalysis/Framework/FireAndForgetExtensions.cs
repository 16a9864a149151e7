using System.Threading.Tasks;

namespace BrinoZo.Async
{
    public static class FireAndForgetExtensions
    {
        /// <summary>
        /// Lets the task run on without being awaited; a failure is observed, so it does not
        /// surface later as an unobserved task exception.
        /// </summary>
        public static void FireAndForget(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
