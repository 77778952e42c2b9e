/*
 * Provides mutual exclusion for asynchronous code. The factory hands out independent locks, and
 * each lock lets one delegate run at a time. The slot is released whether the delegate completes
 * or throws.
 */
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

        public async ValueTask<T> ExecuteAsync<T>(Func<ValueTask<T>> action, CancellationToken cancellationToken = default)
        {
            // Cancellation applies only while waiting; once the slot is taken, the action runs to
            // its end. The lock is not reentrant, so an action that calls ExecuteAsync on the same
            // lock waits on itself.
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Wraps the action in the generic overload with a placeholder true result, so both forms
        /// share the one semaphore.
        /// </summary>
        public async Task ExecuteAsync(Func<Task> action, CancellationToken cancellationToken) =>
            await ExecuteAsync(async () =>
            {
                await action().ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);

        public void Dispose() => _semaphore.Dispose();
    }
}
