using System.Collections.Generic;
using System.Threading.Tasks;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Configuration;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;

namespace TorbeTix.EdgeGateway.Common.ServiceContracts
{
    /// <summary>
    /// Served by the remote gateway host: one queue gateway per site between the site and its
    /// Service Bus queue.
    /// </summary>
    [Service("TorbeTix.EdgeGateway.QueueService")]
    public interface IQueueService
    {
        ValueTask StartAsync(StartRequest request, CallContext context = default);
        ValueTask StopAsync(SiteRequest request, CallContext context = default);
        ValueTask<PingResponse> PingAsync(SiteRequest request, CallContext context = default);
        ValueTask<Result> SendAsync(SendRequest request, CallContext context = default);

        /// <summary>
        /// A Ping first, then the site's messages; a single NotFound when the host has no gateway
        /// for the site.
        /// </summary>
        IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync(SiteRequest request, CallContext context = default);

        IAsyncEnumerable<HubState> GetConnectedSitesAsync(CallContext context = default);
    }
}
