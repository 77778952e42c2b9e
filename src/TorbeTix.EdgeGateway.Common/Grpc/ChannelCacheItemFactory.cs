/*
 * Holds the channel factory, logger and lock factory shared by every cache item; each Create call
 * builds a separate ChannelCacheItem, which asks the lock factory for its own lock.
 */
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Logger;
using TELTATRA.Extensions;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
	public class ChannelCacheItemFactory : IChannelCacheItemFactory
	{
		private readonly IChannelFactory _channelFactory;
		private readonly IServiceLogger _logger;
		private readonly IAsyncLockFactory _asyncLockFactory;

		public ChannelCacheItemFactory(IChannelFactory channelFactory, IServiceLogger logger, IAsyncLockFactory asyncLockFactory)
		{
			_channelFactory = channelFactory;
			_logger = logger;
			_asyncLockFactory = asyncLockFactory;
		}

		public IChannelCacheItem Create(ChannelConfiguration configuration) => new ChannelCacheItem(configuration, _channelFactory, _logger, _asyncLockFactory);
	}
}
