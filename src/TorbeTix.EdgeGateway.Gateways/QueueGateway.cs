/*
 * Connects one site's service bus connection to a streaming client. Incoming messages, receiver
 * disconnects and resumes, and ping replies become MessageResponse items in an unbounded channel,
 * and ReceiveMessagesAsync drains that channel. Opening or ending a stream goes through
 * UpdateIsSiteConnected, which updates the shared site state, raises SiteConnectionChanged, and
 * enables a two-minute one-shot timer while the site is not connected. When the timer fires, the
 * gateway disposes itself and raises Closed. StartAsync initializes the connection. DisposeAsync
 * detaches the handlers, disposes the connection, cancels running streams, completes the channel
 * and logs undelivered NewMessage items.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Interfaces;
using MessageResponse = TorbeTix.EdgeGateway.Common.Dto.QueueService.MessageResponse;
using MessageResponseType = TorbeTix.EdgeGateway.Common.Dto.QueueService.MessageResponseType;
using PingResponseType = TorbeTix.EdgeGateway.Common.Dto.QueueService.PingResponseType;
using SendRequest = TorbeTix.EdgeGateway.Common.Dto.QueueService.SendRequest;

namespace TorbeTix.EdgeGateway.Gateways;

public class QueueGateway : IQueueGateway
{
    private readonly IServiceBusConnection _connection;
    /// <summary>
    /// Cancelled in DisposeAsync and linked into each stream's token, so any running
    /// ReceiveMessagesAsync loop stops when the gateway is disposed.
    /// </summary>
    private readonly CancellationTokenSource _gatewayDisposedTokenSource = new();
    private readonly IServiceLogger _logger;
    /// <summary>
    /// Because the channel is unbounded, WriteAsync never waits for space, and writes fail once
    /// DisposeAsync has completed the writer.
    /// </summary>
    private readonly Channel<MessageResponse> _messages = Channel.CreateUnbounded<MessageResponse>();

    /// <summary>
    /// Starts disconnected with an empty streaming id; GetSiteState decides whether each requested
    /// change replaces the current value.
    /// </summary>
    private readonly Concurrent<SiteState> _siteState = new(new SiteState(false, Guid.Empty));

    private readonly Concurrent<bool> _isDisposed = new(false);

    /// <summary>
    /// Set in the constructor and replaced with null during disposal, so later connection updates
    /// find no timer to enable.
    /// </summary>
    private readonly Concurrent<System.Timers.Timer?> _closeGatewayTimer = new(null);

    public event EventHandler<SiteConnectedEventArgs>? SiteConnectionChanged;
    public event EventHandler<GatewayClosedEventArgs>? Closed;

    public Guid SiteId { get; }
    public string SiteName { get; }
    public bool IsSiteConnected => _siteState.Value.IsConnected;

    public QueueGateway
    (
        ConnectionConfiguration configuration,
        string siteName,
        IServiceBusConnection connection,
        IServiceLogger logger
    )
    {
        SiteId = configuration.SiteId;
        SiteName = siteName;

        _connection = connection;
        _logger = logger;

        _connection.MessageReceived += HandleMessageReceived;
        _connection.ReceiverDisconnected += HandleReceiverDisconnected;
        _connection.ReceiverConnectionResumed += HandleReceiverConnectionResumed;

        // With AutoReset false the timer fires once per enabling; it starts disabled until
        // UpdateIsSiteConnected enables it for a disconnected site.
        _closeGatewayTimer.TryUpdate(_ =>
        {
            var timer = new System.Timers.Timer
            {
                AutoReset = false,
                Interval = TimeSpan.FromMinutes(2).TotalMilliseconds
            };
            timer.Elapsed += HandleCloseGatewayTimerElapsed;

            return timer;
        });
    }

    public async ValueTask StartAsync()
    {
        await _connection.InitializeAsync().ConfigureAwait(false);

        // Recording the site as disconnected enables the close timer, so if no stream opens within
        // two minutes the gateway closes itself.
        UpdateIsSiteConnected(false, Guid.Empty);
    }

    public async ValueTask<Result> SendAsync(SendRequest request, CancellationToken cancellationToken)
    {
        // SendOptions are passed on only on the confirmation path; a plain send ignores them.
        return request.WithConfirmation
            ? await _connection
                .SendWithConfirmationAsync(request.Message, request.SendOptions, cancellationToken).ConfigureAwait(false)
            : await _connection.SendAsync(request.Message, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<PingResponseType> ReplyPingAsync()
    {
        var response = new MessageResponse
        {
            ResponseType = MessageResponseType.Ping
        };
        // The ping goes through the same channel, so the client receives it after any messages
        // already queued; false means the write failed, for example after disposal.
        var isReplySent = await EnqueueMessage(response).ConfigureAwait(false);
        return isReplySent
            ? PingResponseType.Replied
            : PingResponseType.CannotReach;
    }

    public async IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync
    (
        [EnumeratorCancellation] CancellationToken grpcCancellationToken
    )
    {
        // Each stream gets its own id so that its later disconnect can be matched against the
        // current state in GetSiteState.
        var siteStreamingId = Guid.NewGuid();

        // A connected state disables the close timer.
        UpdateIsSiteConnected(true, siteStreamingId);

        // The read sits in an inner try/catch and the yield sits outside it, because C# forbids
        // yield return inside a try block that has a catch clause. The first ping is inside the
        // try too, so a consumer that stops after it still reaches the finally block.
        try
        {
            var connectionResumedMessage = new MessageResponse {ResponseType = MessageResponseType.Ping};
            yield return connectionResumedMessage;

            // The read ends when either the client cancels or the gateway is disposed.
            using var combinedToken = CancellationTokenSource.CreateLinkedTokenSource
            (
                grpcCancellationToken,
                _gatewayDisposedTokenSource.Token
            );

            await using var reader = ReadMessagesAsync(combinedToken.Token).GetAsyncEnumerator();

            while (true)
            {
                MessageResponse messageToForwardToClient;
                try
                {
                    // ReadMessagesAsync already turns cancellation and channel completion into a
                    // normal end, so a false result here is the usual exit and the catch clauses
                    // below are a second guard.
                    if (!await reader.MoveNextAsync())
                    {
                        break;
                    }

                    messageToForwardToClient = reader.Current;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ChannelClosedException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    _logger.LogException
                    (
                        exception,
                        0,
                        $"Error while forwarding queue messages to site {SiteName} ({SiteId})"
                    );
                    break;
                }

                yield return messageToForwardToClient;
            }
        }
        finally
        {
            // With a matching id the disconnect is accepted; if a newer stream has since connected
            // with another id, it is accepted only when its TimeStamp is later.
            UpdateIsSiteConnected(false, siteStreamingId);
        }
    }

    protected virtual async Task HandleMessageReceived(object sender, MessageReceivedInternalEventArgs e)
    {
        var response = new MessageResponse
        {
            ResponseType = MessageResponseType.NewMessage,
            QueueMessage = e.Message
        };

        // The result is ignored because EnqueueMessage already logs any failure.
        await EnqueueMessage(response).ConfigureAwait(false);
    }

    protected virtual void HandleReceiverDisconnected(object? sender, ReceiverException e)
    {
        _logger.LogException(e, 0,
            $"Error occured in Service Bus Receiver for Site Id {SiteId}.\n");

        var response = new MessageResponse {ResponseType = MessageResponseType.Error};
        // The returned task is not awaited, so the handler returns at once; a failed write is
        // still logged inside EnqueueMessage.
        EnqueueMessage(response).ConfigureAwait(false);
    }

    protected virtual void HandleReceiverConnectionResumed(object? sender, EventArgs e)
    {
        _logger.Log(LogType.Information,
            $"Service Bus Receiver for Site Id {SiteId} resumed receiving messages.");

        var response = new MessageResponse {ResponseType = MessageResponseType.ConnectionResumed};
        EnqueueMessage(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposal happens before Closed is raised, so Closed handlers see a gateway that is already
    /// disposed.
    /// </summary>
    protected virtual async void HandleCloseGatewayTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        await DisposeAsync().ConfigureAwait(false);
        Closed?.Invoke(this, new GatewayClosedEventArgs(SiteName, SiteId));
    }

    protected virtual async ValueTask<bool> EnqueueMessage(MessageResponse messageResponse)
    {
        try
        {
            // After DisposeAsync completes the writer, this throws, and the message is logged and
            // reported as false.
            await _messages.Writer.WriteAsync(messageResponse);
            return true;
        }
        catch (Exception exception)
        {
            var errorMessage =
                $"Failed to enqueue message in order to route it to Site {SiteName} ({SiteId}), type {messageResponse.ResponseType}.";

            if (messageResponse.QueueMessage is not null)
            {
                errorMessage += $" Correlation Id {messageResponse.QueueMessage.CorrelationId}";
            }

            _logger.LogException(exception, 1, errorMessage);
        }

        return false;
    }

    protected virtual void UpdateIsSiteConnected(bool isSiteConnected, Guid streamingId)
    {
        // The timer is set inside the same update as the state, so it follows the accepted state
        // rather than the requested one: enabled when that state is disconnected, disabled when
        // connected.
        _siteState.TryUpdate(state =>
        {
            var newState = GetSiteState(state, new SiteState(isSiteConnected, streamingId));

            _closeGatewayTimer.TryUpdate(timer =>
            {
                if (timer is not null)
                {
                    timer.Enabled = !newState.IsConnected;
                }

                return timer;
            });

            return newState;
        });

        try
        {
            // The event carries the requested value, not the state GetSiteState kept, so listeners
            // may see a change that was rejected; handler exceptions are logged so they cannot
            // escape into a stream's finally block.
            SiteConnectionChanged?.Invoke(this, new SiteConnectedEventArgs(SiteName, SiteId, isSiteConnected));
        }
        catch (Exception exception)
        {
            _logger.LogException(exception, 0);
        }
    }

    protected virtual SiteState GetSiteState(SiteState state, SiteState newState)
    {
        // The rules apply in order. State (true, A) with request (true, B) keeps A by the first
        // rule. Request (false, A) replaces it by the second. Request (false, C) replaces it only
        // if its TimeStamp is newer, and is otherwise ignored.
        return (state.IsConnected,
                state.StreamingId,
                state.TimeStamp,
                newState.IsConnected,
                newState.StreamingId,
                newState.TimeStamp) switch
            {
                var (_, _, _, isConnected, _, _) when state.IsConnected == isConnected => state,
                var (_, id, _, _, newId, _) when id == newId => newState,
                var (_, _, ts, _, _, newTs) when newTs > ts => newState,
                _ => state
            };
    }

    protected virtual async IAsyncEnumerable<MessageResponse> ReadMessagesAsync
    (
        [EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        // ReadAsync also observes the token, so a cancellation while waiting raises
        // OperationCanceledException and ends the sequence through yield break.
        while (!cancellationToken.IsCancellationRequested)
        {
            MessageResponse message;

            try
            {
                message = await _messages.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
            catch (ChannelClosedException)
            {
                yield break;
            }
            catch (Exception exception)
            {
                _logger.LogException
                (
                    exception,
                    0,
                    $"Error while forwarding queue messages to site {SiteName} ({SiteId})"
                );
                yield break;
            }

            yield return message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_isDisposed.TryUpdate(_ => true))
        {
            return;
        }

        // The timer is stopped and disposed here so that it cannot fire and start a second
        // disposal after this one.
        _closeGatewayTimer.TryUpdate(timer =>
        {
            timer?.Stop();
            timer?.Dispose();

            return null;
        });

        _connection.MessageReceived -= HandleMessageReceived;
        _connection.ReceiverDisconnected -= HandleReceiverDisconnected;
        _connection.ReceiverConnectionResumed -= HandleReceiverConnectionResumed;

        await _connection.DisposeAsync().ConfigureAwait(false);

        // This runs after the handlers are removed and the connection is disposed, so no new
        // messages arrive while streams are being ended.
        _gatewayDisposedTokenSource.Cancel();
        _gatewayDisposedTokenSource.Dispose();

        // Completing the writer makes later EnqueueMessage calls fail, and lets ReadAllAsync below
        // finish once the buffered items are drained.
        _messages.Writer.TryComplete(null);
        await DisposePendingMessagesAsync().ConfigureAwait(false);
    }

    private async ValueTask DisposePendingMessagesAsync()
    {
        await foreach (var message in _messages.Reader.ReadAllAsync())
        {
            // Only NewMessage items carry a queue message worth reporting; buffered pings, errors
            // and resume notices are dropped without a log.
            if (message.ResponseType == MessageResponseType.NewMessage)
            {
                _logger.Log(LogType.Warning, 0,
                    $"Failed to process message, connection to Site {SiteName} ({SiteId}) is stopped. Correlation Id {message.QueueMessage.CorrelationId}");
            }
        }
    }
}
