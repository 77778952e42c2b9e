/*
 * Builds one channel cache item for a given channel configuration.
 */
using TorbeTix.EdgeGateway.Common.Grpc;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IChannelCacheItemFactory
    {
        IChannelCacheItem Create(ChannelConfiguration configuration);
    }
}
