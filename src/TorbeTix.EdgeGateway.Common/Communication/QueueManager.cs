/*
 * Runs the gateway's side of a service-bus queue. StartAsync records the gateway and queue
 * settings and the handler-registration delegates, builds a server proxy through the factory,
 * starts it, raises Connected, and then hands the queue info to the key refresher with a delegate
 * that asks the cloud API over HTTP for a new master key. When the refresher reports a new key,
 * the stored queue info and the proxy's encryption key are updated, and each email from the
 * connections provider is sent the new key. Receiver disconnect and resume events surface as
 * Disconnected and Connected. Stop and dispose detach and release the proxy and the refresher.
 */
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.Broadcast;
using TorbeTix.Cloud.Common.CloudApiDto;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.Cloud.ServiceBus.Server.Factory;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Grpc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using ILogger = TELTATRA.BusinessCore.Interfaces.ILogger;


namespace TorbeTix.EdgeGateway.Common.Communication
{
    public class QueueManager : IQueueManager
    {
        private readonly IConnectionsProvider _connectionManager;
        private readonly IServerProxyFactory _serverProxyFactory;
        private readonly IHttpCallProxy _httpCallProxy;
        private readonly IKeyRefresh _keyRefresh;
        private readonly ILogger _logger;

        public QueueManager(IConnectionsProvider connectionManager, IServerProxyFactory serverProxyFactory, IHttpCallProxy httpCallProxy, IKeyRefresh keyRefresh, ILogger logger)
        {
            _keyRefresh = keyRefresh;
            _serverProxyFactory = serverProxyFactory;
            _httpCallProxy = httpCallProxy;
            _logger = logger;
            _connectionManager = connectionManager;

            // This subscribes for the life of the instance and never unsubscribes.
            _keyRefresh.KeyUpdated += HandleKeyUpdated;
        }

        #region Events

        public event EventHandler<ReceiverException> Disconnected;
        public event EventHandler Connected;

        #endregion

        /// <summary>
        /// Case-insensitive matching lets the refresh response bind to GenericResult whatever
        /// casing the API uses for its property names.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        #region Getter/setter

        public bool IsStarted => _isStarted.Value;

        private readonly Concurrent<bool> _isStarted = new Concurrent<bool>(false);                          // Indicates if the queue is started

        private readonly Concurrent<QueueInfo> _queueInfo = new Concurrent<QueueInfo>(null);                // Information required to access the queue
        private readonly Concurrent<Gateway> _gatewayConfiguration = new Concurrent<Gateway>(null); // Gateway configuration

        /// <summary>
        /// Null before start, after a failed start and after stop; SendMessageAsync reports null as
        /// not started.
        /// </summary>
        private readonly Concurrent<IServer> _serverProxy = new Concurrent<IServer>(null);

        private readonly Concurrent<Func<IMessageRequestHandlerBuilder, ValueTask>> _registerRequestHandlersDelegate = new Concurrent<Func<IMessageRequestHandlerBuilder, ValueTask>>(null);          // The delegate to register the request handlers

        private readonly Concurrent<Func<TorbeTix.Cloud.ServiceBus.Common.IMessageHandlerBuilder, ValueTask>> _registerMessageHandlersDelegate = new Concurrent<Func<TorbeTix.Cloud.ServiceBus.Common.IMessageHandlerBuilder, ValueTask>>(null);          // The delegate to register the message handlers

        #endregion

        #region Start

        public async ValueTask StartAsync(Gateway configuration, QueueInfo queueInfo,
            Func<IMessageRequestHandlerBuilder, ValueTask> registerRequestHandlers,
            Func<TorbeTix.Cloud.ServiceBus.Common.IMessageHandlerBuilder, ValueTask> registerMessageHandlers = null)
        {
            // A repeat call while started returns without replacing any stored settings or
            // delegates.
            if (!_isStarted.TryUpdate(_ => true)) // Already started, do nothing
                return;

            // These must be stored before StartServerProxy, which reads them to build the proxy
            // configuration.
            _queueInfo.TryUpdate(_ => queueInfo);
            _gatewayConfiguration.TryUpdate(_ => configuration);
            _registerRequestHandlersDelegate.TryUpdate(_ => registerRequestHandlers);
            _registerMessageHandlersDelegate.TryUpdate(_ => registerMessageHandlers);

            // If the proxy fails to start, the started flag is cleared, so a later StartAsync
            // can try again.
            try
            {
                await StartServerProxy();
            }
            catch
            {
                _isStarted.TryUpdate(_ => false);
                throw;
            }
        }

        public async Task StopAsync()
        {
            // The flag is cleared first, then the refresher is stopped so its pending timer does
            // nothing, then the proxy is released; disposal errors are logged, not thrown.
            _isStarted.TryUpdate(_ => false);
            _keyRefresh.Stop();

            await DisposeServerProxyAsync().ConfigureAwait(false);
        }

        #endregion

        #region Message handling

        public async ValueTask<GenericResult> SendMessageAsync<TData>(Message<TData> message, CancellationToken cancellationToken = default)
        {
            // The proxy is read once into a local, so a concurrent stop cannot turn it null
            // between the check and the call.
            var proxy = _serverProxy.Value;
            if (proxy == null)
                return new GenericResult(false, "Queue Server not started yet");

            var result =await proxy.SendMessageAsync(message, cancellationToken).ConfigureAwait(false);

            // The proxy's failure details are joined into one error string: reason, error, then
            // the exception text on a new line.
            var response = new GenericResult(result.IsSucceeded);
            if (!response.Succeeded)
                response.Error = $"Reason: {result.Reason}, Error: {result.Error}.\n{result.Exception}";

            return response;
        }

        #endregion

        #region Server proxies

        private async ValueTask<IServer> GetServerAsync()
        {
            // Requires the stored gateway and queue info. Site name, host, port and site id come
            // from the gateway; queue name, namespace and decoded key come from the queue info,
            // with a 20-minute idle timeout. A null registration delegate is wrapped to return a
            // default, already completed ValueTask, so the factory always gets a callable
            // delegate.
            return await _serverProxyFactory.Create(new EdgeGatewayConfiguration
                {
                    SiteName = _gatewayConfiguration.Value.Name,
                    ChannelConfiguration = new ChannelConfiguration(_gatewayConfiguration.Value.EdgeGatewayHost, _gatewayConfiguration.Value.EdgeGatewayPort),
                    Gateway = _gatewayConfiguration.Value,
                    ServerConfiguration = new ServerConfiguration(_gatewayConfiguration.Value.SiteId, _queueInfo.Value.Name, _queueInfo.Value.Namespace, ConvertEncryptionKey(_queueInfo.Value.Key))
                    {
                        ConnectionIdleTimeout = TimeSpan.FromMinutes(20)
                    }
                },
                builder => _registerRequestHandlersDelegate.Value?.Invoke(builder) ?? default,
                builder => _registerMessageHandlersDelegate.Value?.Invoke(builder) ?? default).ConfigureAwait(false);
        }

        /// <summary>
        /// The queue key arrives as Base64 text and is decoded to raw bytes; malformed text makes
        /// Convert.FromBase64String throw a FormatException.
        /// </summary>
        private static byte[] ConvertEncryptionKey(string key) => Convert.FromBase64String(key);

        private async Task StartServerProxy()
        {
            var serverProxy = await GetServerAsync().ConfigureAwait(false);

            // Handlers are attached before the proxy starts; if the start fails,
            // DisposeServerProxyAsync(serverProxy) detaches them again.
            serverProxy.ReceiverConnectionResumed += HandleReceiverConnectionResumed;
            serverProxy.ReceiverDisconnected += HandleReceiverDisconnected;

            try
            {
                await serverProxy.StartAsync().ConfigureAwait(false);
            }
            catch
            {
                // A proxy that failed to start is detached and disposed before the failure is
                // passed on.
                await DisposeServerProxyAsync(serverProxy).ConfigureAwait(false);
                throw;
            }

            // The proxy is stored only after a successful start, so SendMessageAsync never sees a
            // proxy that failed to start.
            _serverProxy.TryUpdate(_ => serverProxy);
            RaiseOnConnected();

            // Key refresh begins last and gets the same QueueInfo instance this class stores; an
            // overdue key is renewed before StartAsync returns.
            await _keyRefresh.StartAsync(_queueInfo.Value, RefreshMasterKeyAsync).ConfigureAwait(false);
        }

        private async ValueTask<GenericResult<QueueInfo>> RefreshMasterKeyAsync()
        {
            try
            {
                var gateway = _gatewayConfiguration.Value;
                if (gateway == null)
                {
                    return new GenericResult<QueueInfo>(false, "Gateway data is not initialized");
                }

                // For example, a gateway with SiteId 7 sends a PUT with an empty body to
                // api/v1/Gateway/RefreshMasterKey?siteId=7.
                var refreshMasterKeyUrl = $"api/v1/Gateway/RefreshMasterKey?siteId={gateway.SiteId}";

                var response = await _httpCallProxy.PutAsync(refreshMasterKeyUrl, string.Empty, gateway).ConfigureAwait(false);
                // On a non-success status, the raw response body is returned as the error text
                // without logging here; the key refresher logs it.
                if (!response.IsSuccessStatusCode)
                    return new GenericResult<QueueInfo>(false, response.Content);

                var result = JsonSerializer.Deserialize<GenericResult<QueueInfo>>(response.Content, _jsonSerializerOptions);
                // Deserialize returns null when the body is the JSON literal null; that case is
                // logged and reported as a failure.
                if (result == null)
                {
                    _logger.Log(LogType.FatalError, $"Failed to deserialize response. Content is: {response.Content}");
                    return new GenericResult<QueueInfo>(false, $"Failed to deserialize response. Content is: {response.Content}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including malformed JSON, is logged and turned into a failed
                // result, so the refresher gets a result instead of a throw.
                _logger.Log(LogType.FatalError, 0, ex.Message);
                return new GenericResult<QueueInfo>(false, "Failed to refresh key: " + ex.Message);
            }
        }

        private void HandleReceiverDisconnected(object sender, ReceiverException e)
        {
            try
            {
                // Subscriber exceptions are logged here instead of propagating back into the proxy
                // that raised the event.
                Disconnected?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        private void HandleReceiverConnectionResumed(object sender, EventArgs e)
        {
            RaiseOnConnected();
        }

        #endregion

        #region Key changed handling

        private void RaiseOnConnected()
        {
            try
            {
                Connected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Async void because it is an event handler; only the notification step sits inside the
        /// try.
        /// </summary>
        private async void HandleKeyUpdated(object sender, QueueInfo e)
        {
            // The stored QueueInfo object is changed in place: it keeps its name and namespace and
            // takes only the new key and date. If nothing is stored, it stays null.
            _queueInfo.TryUpdate(queueInfo =>
            {
                if (queueInfo != null)
                {
                    queueInfo.Key = e.Key;
                    queueInfo.KeyDate = e.KeyDate;
                }
                return queueInfo;
            });
            // The returned task is discarded, so the proxy's key update is not awaited and its
            // outcome is not seen here; a stopped manager has no proxy and skips it.
            _ = _serverProxy.Value?.UpdateEncryptionKeyAsync(ConvertEncryptionKey(e.Key));

            try
            {
                // Notify all active connections of the key change
                await NotifyConnectionsAsync(e.Key, e.KeyDate).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        private async ValueTask NotifyConnectionsAsync(string key, DateTime keyDate)
        {
            var emails = await _connectionManager.GetEmailsAsync().ConfigureAwait(false);

            // A null or empty list means no connection is notified.
            if (emails == null || emails.Count == 0)
                return;

            var keyNotification = new QueueKeyUpdateNotification
            {
                Key = key,
                KeyDate = keyDate
            };

            // All sends run concurrently, and each send logs its own failed result, so one failed
            // address does not hold back the others.
            await Task.WhenAll(emails.Select(email => NotifyConnectionAsync(email, keyNotification))).ConfigureAwait(false);
        }

        private async Task NotifyConnectionAsync(string email, QueueKeyUpdateNotification keyNotification)
        {
            // Goes through SendMessageAsync, so when the proxy is gone the send fails with the
            // not-started message and that is logged.
            var result = await SendMessageAsync(new Message<QueueKeyUpdateNotification>(email, keyNotification)).ConfigureAwait(false);
            if (!result.Succeeded)
                _logger.Log(LogType.Error, $"Failed to send the new queue key to {email}. {result.Error}");
        }

        #endregion

        public async ValueTask DisposeAsync()
        {
            await DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        protected virtual async ValueTask DisposeAsync(bool isDisposing)
        {
            // Only managed cleanup exists, so the false path does nothing.
            if (!isDisposing) // Managed only
                return;

            await DisposeServerProxyAsync().ConfigureAwait(false);
        }

        private async ValueTask DisposeServerProxyAsync()
        {
            try
            {
                // The key refresher is disposed with the proxy, which stops it and releases its
                // timer.
                _keyRefresh.Dispose();
                IServer proxy = null;

                // The old proxy is captured and the field set to null in the same update, so the
                // field no longer exposes a proxy that is being disposed.
                _serverProxy.TryUpdate(old =>
                {
                    proxy = old;
                    return null;
                });

                await DisposeServerProxyAsync(proxy).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        private async ValueTask DisposeServerProxyAsync(IServer server)
        {
            try
            {
                if (server != null)
                {
                    // Handlers are removed before disposal so the disposed proxy's events no
                    // longer reach this manager.
                    server.ReceiverConnectionResumed -= HandleReceiverConnectionResumed;
                    server.ReceiverDisconnected -= HandleReceiverDisconnected;
                    await server.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
    }

    /// <summary>
    /// Supplies the email addresses that receive a QueueKeyUpdateNotification when the queue key
    /// changes.
    /// </summary>
    public interface IConnectionsProvider
    {
        ValueTask<List<string>> GetEmailsAsync();
    }
}
