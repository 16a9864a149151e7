using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BrinoZo.Async
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task; on a thread with a dispatcher the dispatcher keeps processing meanwhile.
        /// Returns the task, so that its Result can be read.
        /// </summary>
        public static T WaitWithPumping<T>(this T task) where T : Task
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher != null && !task.IsCompleted)
            {
                var frame = new DispatcherFrame();
                task.ContinueWith(t => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            task.Wait();
            return task;
        }
    }
}
