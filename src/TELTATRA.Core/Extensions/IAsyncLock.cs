using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRA.Extensions
{
    /// <summary>
    /// Runs asynchronous work one caller at a time.
    /// </summary>
    public interface IAsyncLock : IDisposable
    {
        ValueTask<T> ExecuteAsync<T>(Func<ValueTask<T>> action, CancellationToken cancellationToken = default);

        Task ExecuteAsync(Func<Task> action, CancellationToken cancellationToken);
    }

    public interface IAsyncLockFactory
    {
        IAsyncLock Create();
    }
}
