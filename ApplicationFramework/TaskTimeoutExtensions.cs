// Written for 001 (ProjectManagerViewModel calls Task.TimeoutAfter, not found in the sources): the task's
// own result when it ends in time, else TimeoutException.
using System;
using System.Threading.Tasks;

namespace ApplicationFramework
{
    internal static class TaskTimeoutExtensions
    {
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
            {
                throw new TimeoutException();
            }
            await task.ConfigureAwait(false);
        }
    }
}
