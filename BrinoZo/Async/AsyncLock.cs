using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoZo.Async
{
    /// <summary>
    /// A lock that can be awaited: <c>using (await _lock.LockAsync()) { ... }</c>. Not reentrant.
    /// </summary>
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            return new DelegateDisposable(() => _semaphore.Release());
        }
    }
}
