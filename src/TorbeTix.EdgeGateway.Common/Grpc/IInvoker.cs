using System;
using System.Threading.Tasks;
using TorbeTix.Cloud.Common;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
    /// <summary>
    /// Calls a gRPC service through the cached channel of its host. It never throws: a transport
    /// failure comes back as a failed result, and every call reports the channel's health.
    /// </summary>
    public interface IInvoker<TService> where TService : class
    {
        Task<GenericResult<TResult>> TryAsync<TResult>(Func<TService, Task<TResult>> call);

        /// <summary>
        /// For calls that answer with a result of their own: that result is returned as it is.
        /// </summary>
        Task<GenericResult> TryAsync(Func<TService, Task<GenericResult>> call);
    }
}
