/*
 * Wraps a call to a gRPC service on one host. It takes the host's channel from the shared channel
 * cache, makes a client for the service that carries the module type, and runs the caller's
 * delegate on that client. It then reports the outcome to the cache under the host and turns any
 * exception into a failed result that carries the exception's message. The factory gives each
 * service interface its own invoker, named after that interface.
 */
using System;
using System.Threading.Tasks;
using TorbeTix.Cloud.Common;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Logger;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
    /// <inheritdoc />
    public class Invoker<TService> : IInvoker<TService> where TService : class
    {
        private readonly ChannelConfiguration _configuration;
        private readonly IChannelCache _channelCache;
        private readonly IServiceLogger _logger;
        private readonly string _moduleType;

        public Invoker(ChannelConfiguration configuration, IChannelCache channelCache, IServiceLogger logger, string moduleType)
        {
            _configuration = configuration;
            _channelCache = channelCache;
            _logger = logger;
            _moduleType = moduleType;
        }

        public async Task<GenericResult<TResult>> TryAsync<TResult>(Func<TService, Task<TResult>> call)
        {
            var channelResult = await _channelCache.GetChannelAsync(_configuration).ConfigureAwait(false);
            // When the channel lookup fails, the call is never made and channel health is not
            // touched; only the cache's error is passed on.
            if (!channelResult.Succeeded)
                return new GenericResult<TResult>(false, channelResult.Error);

            try
            {
                var result = await call(channelResult.Result.CreateWin911ServiceClient<TService>(_moduleType)).ConfigureAwait(false);
                _channelCache.TrackChannelHealth(_configuration.Host, true);
                return new GenericResult<TResult>(result);
            }
            catch (Exception ex)
            {
                // Any exception from the call counts against the host, cancellation included.
                _channelCache.TrackChannelHealth(_configuration.Host, false);
                _logger.LogException(ex, 0, $"Call to {typeof(TService).Name} on {_configuration.Host} failed");
                return new GenericResult<TResult>(false, ex.Message);
            }
        }

        public async Task<GenericResult> TryAsync(Func<TService, Task<GenericResult>> call)
        {
            // Transport failures have already been logged by the generic overload. When the
            // transport works, the inner result is returned unchanged, so a call that answers
            // GenericResult(false, "x") gives back that same failed result.
            var result = await TryAsync<GenericResult>(call).ConfigureAwait(false);
            if (!result.Succeeded)
                return new GenericResult(false, result.Error);

            return result.Result ?? new GenericResult(false, "No result");
        }
    }

    public class InvokerFactory : IInvokerFactory
    {
        private readonly IChannelCache _channelCache;
        private readonly IServiceLogger _logger;

        public InvokerFactory(IChannelCache channelCache, IServiceLogger logger)
        {
            _channelCache = channelCache;
            _logger = logger;
        }

        /// <summary>
        /// The service's name is the module type its calls carry.
        /// </summary>
        public IInvoker<TServiceInterface> Create<TServiceInterface>(ChannelConfiguration configuration) where TServiceInterface : class =>
            new Invoker<TServiceInterface>(configuration, _channelCache, _logger, typeof(TServiceInterface).Name);
    }
}
