using TorbeTix.EdgeGateway.Common.Grpc;
using System;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    /// <summary>
    /// Holds channels keyed by configuration, and by host when tracking health.
    /// </summary>
    public interface IChannelCache : IDisposable
    {
        /// <summary>
        /// Event raised when a channel is re-created as a result of invoking TrackChannelHealth
        /// </summary>
        event EventHandler<ChannelRecreatedEventArgs> ChannelRecreated;

        /// <summary>
        /// Wait (if required) for the channel to be created and return it
        /// </summary>
        /// <returns>Gets the result or failure from creating a channel</returns>
        ValueTask<GenericResult<global::Grpc.Net.Client.GrpcChannel>> GetChannelAsync(ChannelConfiguration configuration);

        /// <summary>
        /// Track the health of the channel and re-create the channel if needed
        /// </summary>
        /// <param name="isServiceCallSucceeded">true if the service call did not fail</param>
        void TrackChannelHealth(string host, bool isServiceCallSucceeded);
    }
}
