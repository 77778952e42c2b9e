// Part of the edge gateway host stand-in: the host's queue service.
using ProtoBuf.Grpc;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Common.ServiceContracts;
using TorbeTix.EdgeGateway.Interfaces;

namespace EdgeGatewayHub;

/// <summary>
/// Hands every call to the queue gateway manager.
/// </summary>
public class QueueService : IQueueService
{
    private readonly IQueueGatewayManager _manager;

    public QueueService(IQueueGatewayManager manager)
    {
        _manager = manager;
    }

    public ValueTask StartAsync(StartRequest request, CallContext context = default) => _manager.StartAsync(request);

    public ValueTask StopAsync(SiteRequest request, CallContext context = default) => _manager.StopAsync(request.SiteId);

    public ValueTask<PingResponse> PingAsync(SiteRequest request, CallContext context = default) => _manager.PingAsync(request.SiteId);

    public async ValueTask<Result> SendAsync(SendRequest request, CallContext context = default) =>
        new(await _manager.SendAsync(request, context.CancellationToken).ConfigureAwait(false));

    public IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync(SiteRequest request, CallContext context = default) =>
        _manager.ReceiveMessagesAsync(request.SiteId, context.CancellationToken);

    public IAsyncEnumerable<HubState> GetConnectedSitesAsync(CallContext context = default) =>
        _manager.GetConnectedSitesAsync(context.CancellationToken);
}
