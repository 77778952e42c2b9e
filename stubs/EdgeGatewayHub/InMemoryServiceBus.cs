// Part of the edge gateway host stand-in: stands in for Azure Service Bus (one queue per site).
using System.Collections.Concurrent;
using System.Threading.Channels;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;

namespace EdgeGatewayHub;

/// <summary>
/// An in-memory Service Bus: messages put to a site's queue wait there until a connection for
/// the site receives them; messages a site sends are kept, in order, per site.
/// </summary>
public class InMemoryServiceBus : IServiceBusConnectionFactory
{
    private readonly ConcurrentDictionary<Guid, Channel<QueueMessage>> _queues = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<QueueMessage>> _sent = new();

    public IServiceBusConnection Create(ConnectionConfiguration configuration) => new Connection(this, configuration.SiteId);

    /// <summary>
    /// Puts a message on the site's queue, as the cloud does.
    /// </summary>
    public ValueTask PutAsync(Guid siteId, QueueMessage message) => GetQueue(siteId).Writer.WriteAsync(message);

    /// <summary>
    /// The messages the site has sent so far.
    /// </summary>
    public IReadOnlyList<QueueMessage> GetSent(Guid siteId) => _sent.TryGetValue(siteId, out var sent) ? sent.ToList() : [];

    private Channel<QueueMessage> GetQueue(Guid siteId) => _queues.GetOrAdd(siteId, _ => Channel.CreateUnbounded<QueueMessage>());

    private Result Keep(Guid siteId, QueueMessage message)
    {
        _sent.GetOrAdd(siteId, _ => new ConcurrentQueue<QueueMessage>()).Enqueue(message);
        return new Result(ResultType.Succeeded);
    }

    private sealed class Connection : IServiceBusConnection
    {
        private readonly InMemoryServiceBus _bus;
        private readonly Guid _siteId;
        private readonly CancellationTokenSource _stop = new();
        private Task _receiver = Task.CompletedTask;

        public Connection(InMemoryServiceBus bus, Guid siteId)
        {
            _bus = bus;
            _siteId = siteId;
        }

        public event AsyncEventHandler<MessageReceivedInternalEventArgs>? MessageReceived;

        // The in-memory queue never loses its receiver, so these are never raised.
#pragma warning disable CS0067
        public event EventHandler<ReceiverException>? ReceiverDisconnected;
        public event EventHandler? ReceiverConnectionResumed;
#pragma warning restore CS0067

        public ValueTask InitializeAsync()
        {
            _receiver = Task.Run(ReceiveAsync);
            return ValueTask.CompletedTask;
        }

        public ValueTask<Result> SendAsync(QueueMessage message, CancellationToken cancellationToken) =>
            ValueTask.FromResult(_bus.Keep(_siteId, message));

        public ValueTask<Result> SendWithConfirmationAsync(QueueMessage message, SendOptions options, CancellationToken cancellationToken) =>
            ValueTask.FromResult(_bus.Keep(_siteId, message));

        private async Task ReceiveAsync()
        {
            var queue = _bus.GetQueue(_siteId).Reader;
            try
            {
                while (await queue.WaitToReadAsync(_stop.Token).ConfigureAwait(false))
                {
                    if (MessageReceived is not { } handlers || !queue.TryRead(out var message))
                        continue;

                    foreach (var handler in handlers.GetInvocationList().Cast<AsyncEventHandler<MessageReceivedInternalEventArgs>>())
                        await handler(this, new MessageReceivedInternalEventArgs(message)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            await _receiver.ConfigureAwait(false);
            _stop.Dispose();
        }
    }
}
