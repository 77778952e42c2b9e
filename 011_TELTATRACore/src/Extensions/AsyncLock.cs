using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRA.Extensions
{
    public class AsyncLockFactory : IAsyncLockFactory
    {
        public IAsyncLock Create() => new AsyncLock();
    }

    /// <summary>
    /// An <see cref="IAsyncLock"/> over a semaphore with one slot.
    /// </summary>
    public sealed class AsyncLock : IAsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public async ValueTask<T> ExecuteAsync<T>(Func<ValueTask<T>> action)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Dispose() => _semaphore.Dispose();
    }
}
