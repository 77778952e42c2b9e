/*
 * Declares the contracts for per-site queue gateways on the host. A gateway links one site's
 * receive stream to its Service Bus queue and reports connection changes and its closing through
 * events. A factory makes gateways, and a manager holds them by site id and mirrors the start,
 * stop, ping, send, receive and connected-sites operations of IQueueService. The two
 * event-argument classes carry the site name and id, plus the new connection flag for connection
 * changes.
 */
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using MessageResponse = TorbeTix.EdgeGateway.Common.Dto.QueueService.MessageResponse;
using PingResponseType = TorbeTix.EdgeGateway.Common.Dto.QueueService.PingResponseType;
using SendRequest = TorbeTix.EdgeGateway.Common.Dto.QueueService.SendRequest;

namespace TorbeTix.EdgeGateway.Interfaces;

/// <summary>
/// One site's gateway on the host, between the site's receive stream and its Service Bus queue.
/// </summary>
public interface IQueueGateway : IAsyncDisposable
{
    event EventHandler<SiteConnectedEventArgs>? SiteConnectionChanged;
    event EventHandler<GatewayClosedEventArgs>? Closed;

    Guid SiteId { get; }
    string SiteName { get; }
    bool IsSiteConnected { get; }

    /// <summary>
    /// Starting is a separate call from Create, so whoever creates a gateway must start it before
    /// relying on it.
    /// </summary>
    ValueTask StartAsync();
    ValueTask<PingResponseType> ReplyPingAsync();
    ValueTask<Result> SendAsync(SendRequest request, CancellationToken cancellationToken);
    IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync(CancellationToken grpcCancellationToken);
}

/// <summary>
/// Makes an unstarted gateway for a site.
/// </summary>
public interface IQueueGatewayFactory
{
    IQueueGateway Create(string siteName, ConnectionConfiguration configuration, Gateway gateway);
}

/// <summary>
/// The host's gateways, one per site.
/// </summary>
public interface IQueueGatewayManager : IAsyncDisposable
{
    ValueTask StartAsync(StartRequest request);
    ValueTask StopAsync(Guid siteId);
    ValueTask<PingResponse> PingAsync(Guid siteId);
    ValueTask<Result> SendAsync(SendRequest request, CancellationToken cancellationToken);
    IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync(Guid siteId, CancellationToken cancellationToken);
    IAsyncEnumerable<HubState> GetConnectedSitesAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Carries the site's name and id with the new state, so a handler subscribed to several gateways
/// can tell which site changed.
/// </summary>
public class SiteConnectedEventArgs : EventArgs
{
    public SiteConnectedEventArgs(string siteName, Guid siteId, bool isConnected)
    {
        SiteName = siteName;
        SiteId = siteId;
        IsConnected = isConnected;
    }

    public string SiteName { get; }
    public Guid SiteId { get; }
    public bool IsConnected { get; }
}

public class GatewayClosedEventArgs : EventArgs
{
    public GatewayClosedEventArgs(string siteName, Guid siteId)
    {
        SiteName = siteName;
        SiteId = siteId;
    }

    public string SiteName { get; }
    public Guid SiteId { get; }
}
