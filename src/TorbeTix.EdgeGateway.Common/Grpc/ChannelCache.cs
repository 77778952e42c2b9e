/*
 * Hands out gRPC channels from cache items kept one per host, creating each item on first request
 * through the factory and delegating channel retrieval to it. Callers report each service call's
 * outcome per host through TrackChannelHealth, and the matching item uses it for its own health
 * tracking. Recreation events raised by any item are raised again from this cache, with the cache
 * as sender. Disposal empties the map, then unsubscribes and disposes every item it held.
 */
using System.Collections.Concurrent;
using Grpc.Net.Client;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
    using System.Linq;
    using TELTATRA.BusinessCore.MessageData;
    using TELTATRA.BusinessCore.Enumerations;
    using System;
    using System.Threading.Tasks;
    using Contracts;
    using Logger;

    /// <summary>
    /// Manages gRPC channels cache
    /// </summary>
    public class ChannelCache:IChannelCache
    {
        private readonly IChannelCacheItemFactory _cacheItemFactory;
        private readonly IServiceLogger _logger;

        /// <inheritdoc/>
        public event EventHandler<ChannelRecreatedEventArgs> ChannelRecreated;
        private readonly ConcurrentDictionary<string, IChannelCacheItem> _channels = new ConcurrentDictionary<string, IChannelCacheItem>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelCache"/> class.
        /// </summary>
        /// <param name="cacheItemFactory">Channel cache items factory</param>
        /// <param name="logger">Diagnostic logger.</param>
        public ChannelCache(IChannelCacheItemFactory cacheItemFactory,  IServiceLogger logger)
        {
            _cacheItemFactory = cacheItemFactory;
            _logger = logger;
        }

        /// <inheritdoc/>
        public async ValueTask<GenericResult<GrpcChannel>> GetChannelAsync(ChannelConfiguration configuration)
        {
            // The key is the host alone, so two configurations with the same host share one item,
            // and only the first configuration is used to build it.
            var currentChannel = _channels.GetOrAdd(configuration.Host, key =>
            {
                var channelManager = _cacheItemFactory.Create(configuration);
                channelManager.ChannelRecreated += HandleChannelRecreated;
                return channelManager;
            });
            return await currentChannel.GetChannelAsync();
        }

        /// <inheritdoc/>
        public void TrackChannelHealth(string host, bool isServiceCallSucceeded)
        {
            // A host never requested through GetChannelAsync, or requested only before disposal
            // cleared the map, has no item, so the outcome is dropped with a trace entry.
            if (!_channels.TryGetValue(host, out var currentChannel))
            {
                _logger.Log(LogType.Trace, $"No gRPC Chanel found for {host}, failed to update channel health status");
                return;
            }
            currentChannel.TrackChannelHealth(isServiceCallSucceeded);
        }

        private void HandleChannelRecreated(object sender, ChannelRecreatedEventArgs e)
        {
            ChannelRecreated?.Invoke(this, e);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        protected virtual void Dispose(bool isDisposing)
        {
            if (!isDisposing)
            {
                return;
            }

            // Items are copied out and the map is cleared before any disposal, so each item is
            // unsubscribed and disposed once, from the snapshot.
            var channelManagers = _channels.Select(c => c.Value).ToList();
            _channels.Clear();
            foreach (var channelManager in channelManagers)
            {
                channelManager.ChannelRecreated -= HandleChannelRecreated;
                channelManager.Dispose();
            }
        }
    }
}
