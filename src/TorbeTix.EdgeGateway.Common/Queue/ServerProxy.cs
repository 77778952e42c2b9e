/*
 * Runs a site's queue server through the gateway host's queue service over gRPC. StartAsync first
 * asks the host to start the site's gateway, then leaves a background loop reading the host's
 * receive stream. That loop hands each new message to the registered handlers and sends back any
 * reply. The loop, the start call and DisposeAsync share one stop token. One message pack serves
 * outgoing messages, incoming ones and replies alike, and UpdateEncryptionKeyAsync can replace its
 * key at any time. DisposeAsync ends the loop and then asks the host to stop the gateway.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using ProtoBuf.Grpc;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Common.Grpc;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Common.ServiceContracts;

namespace TorbeTix.EdgeGateway.Common.Queue
{
    /// <summary>
    /// A site's queue server that reaches its Service Bus queue through the gateway host: it
    /// starts the host's gateway for the site, keeps the receive stream open (starting again when
    /// the host has lost the gateway) and sends messages packed with the queue key.
    /// </summary>
    public class ServerProxy : IServer
    {
        /// <summary>
        /// This module type is carried by every client this proxy creates.
        /// </summary>
        private const string ModuleType = "Queue";
        /// <summary>
        /// The loop waits this long before opening the stream again, whether the last stream failed
        /// or ended normally.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// This is the deadline of the stop call in DisposeAsync, which cannot use the stop token
        /// because that token is already cancelled by then.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        private readonly EdgeGatewayConfiguration _configuration;
        private readonly IChannelCache _channelCache;
        private readonly IMessageConverter _messageConverter;
        private readonly IMessagePack _messagePack;
        private readonly IReadOnlyDictionary<string, QueueMessageHandler> _requestHandlers;
        private readonly IReadOnlyDictionary<string, QueueMessageHandler> _messageHandlers;
        private readonly IServiceLogger _logger;
        private readonly CancellationTokenSource _stopTokenSource = new();
        /// <summary>
        /// The field holds a completed task until StartAsync runs, so DisposeAsync can await it
        /// even when the proxy was never started.
        /// </summary>
        private Task _receiveTask = Task.CompletedTask;
        /// <summary>
        /// The flag is set to 1 by the first DisposeAsync call.
        /// </summary>
        private int _isDisposed;

        public event EventHandler ReceiverConnectionResumed;
        public event EventHandler<ReceiverException> ReceiverDisconnected;

        public ServerProxy(EdgeGatewayConfiguration configuration, IChannelCache channelCache, IMessageConverter messageConverter,
            IMessagePack messagePack, IReadOnlyDictionary<string, QueueMessageHandler> requestHandlers,
            IReadOnlyDictionary<string, QueueMessageHandler> messageHandlers, IServiceLogger logger)
        {
            _configuration = configuration;
            _channelCache = channelCache;
            _messageConverter = messageConverter;
            _messagePack = messagePack;
            _requestHandlers = requestHandlers;
            _messageHandlers = messageHandlers;
            _logger = logger;
        }

        private Guid SiteId => _configuration.ServerConfiguration.SiteId;

        /// <summary>
        /// Throws when the host cannot be reached or refuses to start the site's gateway.
        /// </summary>
        public async Task StartAsync()
        {
            // If the host cannot be reached or refuses the start, the exception reaches the caller
            // and no receive loop is started.
            await StartOnHostAsync(_stopTokenSource.Token).ConfigureAwait(false);
            // StartAsync returns once the host has started the gateway; the loop keeps running on
            // the thread pool.
            _receiveTask = Task.Run(() => ReceiveAsync(_stopTokenSource.Token));
        }

        public async ValueTask<Result> SendMessageAsync<TData>(Message<TData> message, CancellationToken cancellationToken = default)
        {
            try
            {
                // Packing sits inside the try, so a pack with no key, a failed channel lookup or
                // an RpcException all come back as a Failed result holding the exception.
                var queueMessage = _messageConverter.ToQueueMessage(message, _messagePack);
                return await SendAsync(queueMessage, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new Result(ResultType.Failed, $"Unable to send message to {message.RecipientEmail}: {ex.Message}", ex);
            }
        }

        public ValueTask UpdateEncryptionKeyAsync(byte[] key)
        {
            // Later packs and unpacks use the new key, for replies and incoming messages as well;
            // bodies packed earlier are not re-packed.
            _messagePack.UpdateKey(key);
            return ValueTask.CompletedTask;
        }

        private async ValueTask<Result> SendAsync(QueueMessage queueMessage, CancellationToken cancellationToken)
        {
            // A failed channel lookup throws here and is not tracked as channel health.
            var client = await GetClientAsync().ConfigureAwait(false);
            try
            {
                var result = await client.SendAsync(new SendRequest { SiteId = SiteId, Message = queueMessage },
                    new CallContext(new CallOptions(cancellationToken: cancellationToken))).ConfigureAwait(false);
                _channelCache.TrackChannelHealth(_configuration.ChannelConfiguration.Host, true);
                return result;
            }
            catch (RpcException)
            {
                // Only RPC failures mark the host as unhealthy. The exception is rethrown so that
                // the caller turns it into a failed result.
                _channelCache.TrackChannelHealth(_configuration.ChannelConfiguration.Host, false);
                throw;
            }
        }

        private async Task StartOnHostAsync(CancellationToken cancellationToken)
        {
            var client = await GetClientAsync().ConfigureAwait(false);
            // Only the site's name, the gateway and the queue's name and namespace are sent. The
            // key stays here, so the host only ever handles packed bodies.
            await client.StartAsync(new StartRequest
            {
                SiteName = _configuration.SiteName,
                Gateway = _configuration.Gateway,
                Configuration = new ConnectionConfiguration
                {
                    SiteId = SiteId,
                    QueueName = _configuration.ServerConfiguration.QueueName,
                    QueueNamespace = _configuration.ServerConfiguration.QueueNamespace
                }
            }, new CallContext(new CallOptions(cancellationToken: cancellationToken))).ConfigureAwait(false);
        }

        private async Task<IQueueService> GetClientAsync()
        {
            var channelResult = await _channelCache.GetChannelAsync(_configuration.ChannelConfiguration).ConfigureAwait(false);
            // The cache's error becomes the exception message.
            if (!channelResult.Succeeded)
                throw new InvalidOperationException(channelResult.Error);

            return channelResult.Result.CreateWin911ServiceClient<IQueueService>(ModuleType);
        }

        /// <summary>
        /// Runs until the proxy is disposed: a lost stream raises ReceiverDisconnected and is
        /// opened again after a short wait; its first Ping then raises ReceiverConnectionResumed.
        /// </summary>
        private async Task ReceiveAsync(CancellationToken cancellationToken)
        {
            // This flag is set once a lost stream has been reported, so repeated failures raise
            // ReceiverDisconnected only once. It is cleared by the next Ping.
            var isDisconnected = false;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var client = await GetClientAsync().ConfigureAwait(false);
                    var context = new CallContext(new CallOptions(cancellationToken: cancellationToken));
                    // Both the call options and WithCancellation carry the stop token, so
                    // disposing ends a stream that is waiting for items.
                    await foreach (var response in client.ReceiveMessagesAsync(new SiteRequest { SiteId = SiteId }, context).WithCancellation(cancellationToken).ConfigureAwait(false))
                    {
                        switch (response.ResponseType)
                        {
                            case MessageResponseType.Ping:
                                _channelCache.TrackChannelHealth(_configuration.ChannelConfiguration.Host, true);
                                // Only the first Ping after a reported loss raises
                                // ReceiverConnectionResumed.
                                if (isDisconnected)
                                {
                                    isDisconnected = false;
                                    ReceiverConnectionResumed?.Invoke(this, EventArgs.Empty);
                                }
                                break;
                            case MessageResponseType.NewMessage:
                                // Messages are handled one at a time, so a slow handler holds back
                                // the next item, pings included. HandleMessageAsync catches its
                                // own failures, so the stream survives them.
                                await HandleMessageAsync(response.QueueMessage, cancellationToken).ConfigureAwait(false);
                                break;
                            case MessageResponseType.Error:
                                // A host-reported error does not set isDisconnected and reading
                                // goes on. The resumption then comes from the host's own
                                // ConnectionResumed item rather than from a Ping.
                                ReceiverDisconnected?.Invoke(this, new ReceiverException($"The gateway host reports a receiver error for site {_configuration.SiteName} ({SiteId})."));
                                break;
                            case MessageResponseType.ConnectionResumed:
                                ReceiverConnectionResumed?.Invoke(this, EventArgs.Empty);
                                break;
                            case MessageResponseType.NotFound:
                                _logger.Log(LogType.Warning, $"The gateway host has no queue gateway for site {_configuration.SiteName} ({SiteId}); starting it again.");
                                // If starting again throws, the catch below treats it as a lost
                                // stream.
                                await StartOnHostAsync(cancellationToken).ConfigureAwait(false);
                                break;
                        }
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Exceptions caused by disposal end the loop without raising any event.
                    break;
                }
                catch (Exception ex)
                {
                    // Every other failure counts against the host, channel lookup failures
                    // included.
                    _channelCache.TrackChannelHealth(_configuration.ChannelConfiguration.Host, false);
                    if (!isDisconnected)
                    {
                        isDisconnected = true;
                        _logger.LogException(ex, 0, $"Lost the queue stream of site {_configuration.SiteName} ({SiteId})");
                        ReceiverDisconnected?.Invoke(this, new ReceiverException($"Lost the queue stream of site {_configuration.SiteName} ({SiteId}).", ex));
                    }
                }

                try
                {
                    // A cancellation during the wait ends the loop.
                    await Task.Delay(ReconnectDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Hands the message to the request handler or the message handler of its data type; a
        /// request handler's answer is sent back.
        /// </summary>
        private async Task HandleMessageAsync(QueueMessage message, CancellationToken cancellationToken)
        {
            if (message == null)
                return;

            try
            {
                // Request handlers are checked first, so a data type registered in both tables is
                // treated as a request. A null data type is looked up as an empty string because a
                // Dictionary key cannot be null.
                if (_requestHandlers.TryGetValue(message.DataType ?? string.Empty, out var requestHandler))
                {
                    var reply = await requestHandler(message, _messageConverter, _messagePack).ConfigureAwait(false);
                    // The reply was packed by the handler with the shared pack and goes back
                    // through the same send path.
                    var result = await SendAsync(reply, cancellationToken).ConfigureAwait(false);
                    if (!result.IsSucceeded)
                        _logger.Log(LogType.Warning, $"Failed to answer message {message.CorrelationId}: {result.Error}");
                }
                else if (_messageHandlers.TryGetValue(message.DataType ?? string.Empty, out var messageHandler))
                {
                    await messageHandler(message, _messageConverter, _messagePack).ConfigureAwait(false);
                }
                else
                {
                    // A message with no handler is logged and dropped.
                    _logger.Log(LogType.Warning, $"No handler for message {message.CorrelationId} of type {message.DataType}");
                }
            }
            catch (Exception ex)
            {
                // Handler failures, unpacking failures included, are logged and the message is not
                // retried.
                _logger.LogException(ex, 0, $"Failed to handle message {message.CorrelationId} of type {message.DataType}");
            }
        }

        /// <summary>
        /// Ends the receive stream and stops the site's gateway on the host.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Only the first call goes on; later calls return at once.
            if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
                return;

            // The token is cancelled before the await, because the loop only ends once its token
            // is cancelled.
            _stopTokenSource.Cancel();
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, 0, "Queue stream ended with an error");
            }

            try
            {
                var client = await GetClientAsync().ConfigureAwait(false);
                // The host is asked to stop even when the receive loop ended with an error.
                await client.StopAsync(new SiteRequest { SiteId = SiteId },
                    new CallContext(new CallOptions(deadline: DateTime.UtcNow.Add(StopTimeout)))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, 0, $"Unable to stop the queue gateway of site {_configuration.SiteName} ({SiteId}) on the host");
            }

            // The token source is disposed last, once the loop has finished with its token.
            _stopTokenSource.Dispose();
        }
    }
}
