/*
 * Contract for one cached gRPC channel: it hands out the channel or a creation failure, takes
 * health reports from service calls, and raises ChannelRecreated.
 */
using TorbeTix.EdgeGateway.Common.Grpc;
using System;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IChannelCacheItem : IDisposable
    {
        event EventHandler<ChannelRecreatedEventArgs> ChannelRecreated;
        ValueTask<GenericResult<global::Grpc.Net.Client.GrpcChannel>> GetChannelAsync();
        void TrackChannelHealth(bool isServiceCallSucceeded);
    }
}
