using System;
using System.Threading.Tasks;

namespace TELTATRA.Extensions
{
    /// <summary>
    /// Runs asynchronous work one caller at a time.
    /// </summary>
    public interface IAsyncLock : IDisposable
    {
        ValueTask<T> ExecuteAsync<T>(Func<ValueTask<T>> action);
    }

    public interface IAsyncLockFactory
    {
        IAsyncLock Create();
    }
}
