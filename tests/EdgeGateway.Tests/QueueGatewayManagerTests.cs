/*
 * Tests QueueGatewayManager, which is keyed by site id, against an in-memory Service Bus and
 * against a bus whose connection cannot open. Create builds the manager from a QueueGatewayFactory
 * over that bus, with settings holding an optional Server:HubPort. The tests step the manager's
 * async streams by hand through GetAsyncEnumerator, so each MoveNextAsync marks one expected
 * event. They cover the connected-sites state, pings and messages on a site's receive stream,
 * sends, pings and stops, and the NotFound answers for a site that was never started.
 */
using System.Reflection;
using EdgeGatewayHub;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Gateways;
using Xunit;

namespace EdgeGateway.Tests;

public class QueueGatewayManagerTests
{
    /// <summary>
    /// A null hubPort stores the key with no value, so the manager falls back to its default port.
    /// </summary>
    private static (QueueGatewayManager Manager, InMemoryServiceBus Bus) Create(string? hubPort = null)
    {
        var bus = new InMemoryServiceBus();
        var settings = Test.Settings(new() { ["Server:HubPort"] = hubPort });
        return (new QueueGatewayManager(new QueueGatewayFactory(bus, new ServiceLogger()), new ServiceLogger(), settings), bus);
    }

    /// <summary>
    /// A minimal start request: only the site id, the site name and an empty gateway are set.
    /// </summary>
    private static StartRequest Start(Guid siteId, string name) =>
        new() { SiteName = name, Configuration = new ConnectionConfiguration { SiteId = siteId }, Gateway = new Gateway() };

    [Fact]
    public async Task A_started_gateway_streams_pings_and_messages_and_sends_to_the_bus()
    {
        var (manager, bus) = Create();
        await using var _ = manager;
        var siteId = Guid.NewGuid();
        using var cancel = new CancellationTokenSource(Test.Timeout);
        // Subscribing before StartAsync makes the first state show no sites and a later one show
        // the site.
        await using var sites = manager.GetConnectedSitesAsync(cancel.Token).GetAsyncEnumerator();
        Assert.True(await sites.MoveNextAsync());
        Assert.Empty(sites.Current.ConnectedSites);

        await manager.StartAsync(Start(siteId, "Site A"));
        await using var stream = manager.ReceiveMessagesAsync(siteId, cancel.Token).GetAsyncEnumerator();
        // Opening the receive stream first yields a Ping; only after that does the next state
        // count the site as connected.
        Assert.True(await stream.MoveNextAsync());
        Assert.Equal(MessageResponseType.Ping, stream.Current.ResponseType);
        Assert.True(await sites.MoveNextAsync());
        Assert.Equal(new[] { "Site A" }, sites.Current.ConnectedSites);
        // With no Server:HubPort setting, the state reports 59111.
        Assert.Equal(59111, sites.Current.PortNumber);

        // A message put on the bus for the site arrives on the stream as NewMessage, with its
        // correlation id kept.
        await bus.PutAsync(siteId, new QueueMessage { CorrelationId = "in-1" });
        Assert.True(await stream.MoveNextAsync());
        Assert.Equal(MessageResponseType.NewMessage, stream.Current.ResponseType);
        Assert.Equal("in-1", stream.Current.QueueMessage.CorrelationId);

        var sent = await manager.SendAsync(new SendRequest { SiteId = siteId, Message = new QueueMessage { CorrelationId = "out-1" } }, cancel.Token);
        Assert.True(sent.IsSucceeded);
        Assert.Equal("out-1", Assert.Single(bus.GetSent(siteId)).CorrelationId);

        // A ping that is replied to also appears on the open receive stream as a Ping item.
        Assert.Equal(PingResponseType.Replied, (await manager.PingAsync(siteId)).ResponseType);
        Assert.True(await stream.MoveNextAsync());
        Assert.Equal(MessageResponseType.Ping, stream.Current.ResponseType);

        // After StopAsync the site is gone, so the same ping answers NotFound.
        await manager.StopAsync(siteId);
        Assert.Equal(PingResponseType.NotFound, (await manager.PingAsync(siteId)).ResponseType);
    }

    [Fact]
    public async Task Consumers_that_stop_after_the_first_item_leave_no_handler_and_no_connected_site()
    {
        var (manager, _) = Create();
        await using var _ = manager;
        var siteId = Guid.NewGuid();
        await manager.StartAsync(Start(siteId, "Site A"));

        // Disposing the enumerator after one item must unsubscribe its handler; the private
        // SiteConnectionChanged field is read by reflection and must be null.
        await using (var sites = manager.GetConnectedSitesAsync(default).GetAsyncEnumerator())
            Assert.True(await sites.MoveNextAsync());
        Assert.Null(typeof(QueueGatewayManager).GetField("SiteConnectionChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager));

        await using (var stream = manager.ReceiveMessagesAsync(siteId, default).GetAsyncEnumerator())
            Assert.True(await stream.MoveNextAsync());
        // The receive stream above was disposed after its first item, which must also take the
        // site off the connected list.
        await using var after = manager.GetConnectedSitesAsync(default).GetAsyncEnumerator();
        Assert.True(await after.MoveNextAsync());
        Assert.Empty(after.Current.ConnectedSites);
    }

    [Fact]
    public async Task A_gateway_that_fails_to_start_is_disposed_and_not_kept()
    {
        // The bus acts as its own factory, so the test can check that the connection the manager
        // created was disposed.
        var bus = new UnreachableServiceBus();
        var manager = new QueueGatewayManager(new QueueGatewayFactory(bus, new ServiceLogger()), new ServiceLogger(), Test.Settings(new()));
        await using var _ = manager;
        var siteId = Guid.NewGuid();

        // The InvalidOperationException thrown by InitializeAsync propagates out of StartAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartAsync(Start(siteId, "Site A")).AsTask());

        Assert.True(bus.Disposed);
        // The failed gateway is not kept, so the site pings as NotFound.
        Assert.Equal(PingResponseType.NotFound, (await manager.PingAsync(siteId)).ResponseType);
    }

    /// <summary>
    /// A Service Bus whose connection cannot be opened.
    /// </summary>
    private sealed class UnreachableServiceBus : IServiceBusConnectionFactory, IServiceBusConnection
    {
        public bool Disposed { get; private set; }
#pragma warning disable CS0067
        public event AsyncEventHandler<MessageReceivedInternalEventArgs>? MessageReceived;
        public event EventHandler<ReceiverException>? ReceiverDisconnected;
        public event EventHandler? ReceiverConnectionResumed;
#pragma warning restore CS0067

        /// <summary>
        /// Returns this instance as the connection, so Disposed reports what the manager did with
        /// it.
        /// </summary>
        public IServiceBusConnection Create(ConnectionConfiguration configuration) => this;
        public ValueTask InitializeAsync() => throw new InvalidOperationException("The bus cannot be reached");
        /// <summary>
        /// The test never sends, because starting fails at InitializeAsync.
        /// </summary>
        public ValueTask<Result> SendAsync(QueueMessage message, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ValueTask<Result> SendWithConfirmationAsync(QueueMessage message, SendOptions options, CancellationToken cancellationToken) => throw new NotSupportedException();

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    [Fact]
    public async Task An_unknown_site_is_not_found_for_ping_send_and_receive()
    {
        var (manager, _) = Create();
        await using var __ = manager;
        var siteId = Guid.NewGuid();

        var ping = await manager.PingAsync(siteId);
        var send = await manager.SendAsync(new SendRequest { SiteId = siteId, Message = new QueueMessage() }, default);
        var received = new List<MessageResponse>();
        // For an unknown site the stream yields one NotFound item and then ends, so the loop
        // finishes.
        await foreach (var response in manager.ReceiveMessagesAsync(siteId, default))
            received.Add(response);

        Assert.Equal(PingResponseType.NotFound, ping.ResponseType);
        Assert.Equal(ResultType.NotFound, send.Reason);
        Assert.Equal(MessageResponseType.NotFound, Assert.Single(received).ResponseType);
    }

    [Theory]
    [InlineData(null, 59111)]
    [InlineData("60001", 60001)]
    public async Task The_hub_state_names_the_port_from_the_settings(string? setting, int expected)
    {
        var (manager, _) = Create(setting);
        await using var __ = manager;
        await using var sites = manager.GetConnectedSitesAsync(default).GetAsyncEnumerator();

        Assert.True(await sites.MoveNextAsync());
        Assert.Equal(expected, sites.Current.PortNumber);
    }
}
