/*
 * Keeps one queue gateway per site id and routes start, stop, ping, send and receive calls to the
 * gateway registered for that site. Starting a site first removes and disposes any gateway already
 * registered, then creates a new one through the factory, starts it, subscribes to its events and
 * registers it. Connection changes are logged and re-raised on a private event, which
 * GetConnectedSitesAsync turns into a stream of hub states through an unbounded channel. A gateway
 * that reports it closed is removed and disposed, and DisposeAsync empties the dictionary before
 * disposing every gateway it held.
 */
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Interfaces;
using TorbeTix.Cloud.ServiceBus.Common;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using TELTATRA.BusinessCore.Interfaces;

namespace TorbeTix.EdgeGateway.Gateways
{
    public class QueueGatewayManager : IQueueGatewayManager, IAsyncDisposable
    {
        private readonly IQueueGatewayFactory _gatewayFactory;
        private readonly IServiceLogger _logger;
        private readonly IAppSettings _appSettings;
        /// <summary>
        /// Keyed by site id, so each site has at most one registered gateway at a time.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IQueueGateway> _gateways = new ConcurrentDictionary<Guid, IQueueGateway>();

        /// <summary>
        /// Re-raises gateway connection changes to the handlers that each running
        /// GetConnectedSitesAsync enumeration attaches for as long as it is being read.
        /// </summary>
        private event EventHandler<SiteConnectedEventArgs> SiteConnectionChanged;

        public QueueGatewayManager(IQueueGatewayFactory gatewayFactory, IServiceLogger logger, IAppSettings appSettings)
        {
            _gatewayFactory = gatewayFactory;
            _logger = logger;
            _appSettings = appSettings;
        }

        public async ValueTask StartAsync(StartRequest request)
        {
            // Removal comes before creation, so an existing gateway for the site is disposed
            // before the replacement is built and started.
            await RemoveGatewayAsync(request.Configuration.SiteId);

            _logger.Log(LogType.Verbose, $"Starting Queue Gateway for site {request.SiteName} ({request.Configuration.SiteId})...");

            var newGateway = _gatewayFactory.Create(request.SiteName, request.Configuration, request.Gateway);
            try
            {
                await newGateway.StartAsync().ConfigureAwait(false);
            }
            catch
            {
                // A gateway that failed to start is disposed before the failure is passed on.
                await DisposeGatewayAsync(newGateway).ConfigureAwait(false);
                throw;
            }

            // Handlers are attached only after a successful start, so a gateway that failed to
            // start never raises events into this manager.
            newGateway.SiteConnectionChanged += HandleSiteConnectionChanged;
            newGateway.Closed += HandleGatewayClosed;

            // If another call registered a gateway for the same site after the removal above, the
            // update delegate captures the gateway it replaces so it can be disposed below.
            IQueueGateway oldGateway = null;
            _gateways.AddOrUpdate(newGateway.SiteId, newGateway,
                (key, existingGateway) =>
                {
                    oldGateway = existingGateway;
                    return newGateway;
                });

            // oldGateway stays null when nothing was replaced, and DisposeGatewayAsync returns at
            // once for null.
            await DisposeGatewayAsync(oldGateway).ConfigureAwait(false);

            _logger.Log(LogType.Success, $"Started Queue Gateway for site {request.SiteName} ({request.Configuration.SiteId})");
        }

        public async ValueTask StopAsync(Guid siteId)
        {
            await RemoveGatewayAsync(siteId).ConfigureAwait(false);
        }

        public async ValueTask<PingResponse> PingAsync(Guid siteId)
        {
            var gatewayResult = GetGateway(siteId);
            // An unknown site is reported as NotFound in the response rather than as an exception.
            if (!gatewayResult.IsSucceeded)
            {
                return new PingResponse
                {
                    ResponseType = PingResponseType.NotFound
                };
            }

            var type = await gatewayResult.Data.ReplyPingAsync().ConfigureAwait(false);
            return new PingResponse
            {
                ResponseType = type,
            };
        }

        public async ValueTask<Result> SendAsync(SendRequest request, CancellationToken cancellationToken)
        {
            var gatewayResult = GetGateway(request.SiteId);
            // The lookup failure, NotFound with its message, is carried into the returned Result.
            if (!gatewayResult.IsSucceeded) { return new Result(gatewayResult); }

            return await gatewayResult.Data.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public IAsyncEnumerable<MessageResponse> ReceiveMessagesAsync(Guid siteId, CancellationToken cancellationToken)
        {
            var gatewayResult = GetGateway(siteId);
            // An unknown site yields a stream with a single NotFound message instead of throwing
            // or ending empty.
            if (!gatewayResult.IsSucceeded) { return ReturnQueueNotFoundAsync(); }

            return gatewayResult.Data.ReceiveMessagesAsync(cancellationToken);
        }

        public async IAsyncEnumerable<HubState> GetConnectedSitesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // create channel for internal events
            var connectedSitesChannel = Channel.CreateUnbounded<HubState>();

            // register for site connection changed
            async void HandleNotifyConnectedSites(object sender, SiteConnectedEventArgs e)
            {
                // As an async void handler nothing awaits it, so failures, including a write after
                // the token is cancelled, are caught and logged here.
                try
                {
                    await connectedSitesChannel.Writer.WriteAsync(GetHubState(), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, 0, "Failed to write ");
                }
            }

            // register for changes
            this.SiteConnectionChanged += HandleNotifyConnectedSites;

            // The handler is attached before the initial state is yielded, so a change that
            // happens while the consumer handles that state is buffered in the channel rather than
            // lost.
            try
            {
                // write initial
                yield return GetHubState();

                // notify changes
                await foreach (var updatedState in GetConnectedSitesFromChannelAsync(connectedSitesChannel, cancellationToken).ConfigureAwait(false))
                {
                    yield return updatedState;
                }
            }
            finally
            {
                // unregister for changes, also when the consumer stops reading early
                this.SiteConnectionChanged -= HandleNotifyConnectedSites;
            }
        }

        private static async IAsyncEnumerable<HubState> GetConnectedSitesFromChannelAsync(Channel<HubState> channel, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Cancellation ends the stream quietly, either through this check or through ReadAsync
            // throwing OperationCanceledException, so the consumer sees a normal end instead of an
            // exception.
            while (!cancellationToken.IsCancellationRequested)
            {
                HubState state;

                try
                {
                    state = await channel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    yield break;
                }

                yield return state;
            }
        }

        private HubState GetHubState()
        {
            // Snapshot of names of connected sites in name order; with sites B and A connected and
            // C not, ConnectedSites is [A, B].
            var connectedSites = this._gateways.Where(gateway => gateway.Value.IsSiteConnected)
                .Select(gateway => gateway.Value.SiteName)
                .OrderBy(name => name)
                .ToList();

            // 59111 is passed as the default for Server:HubPort.
            var port = this._appSettings.TryGetValue("Server:HubPort", 59111);
            return new HubState
            {
                ConnectedSites = connectedSites,
                PortNumber = port
            };
        }

        private Result<IQueueGateway> GetGateway(Guid siteId)
        {
            if (!_gateways.TryGetValue(siteId, out var gateway))
            {
                return new Result<IQueueGateway>(ResultType.NotFound, $"Queue listener not found for Site Id {siteId} in Edge Gateway runtime.");
            }

            return new Result<IQueueGateway>(gateway, ResultType.Succeeded);
        }

        private async IAsyncEnumerable<MessageResponse> ReturnQueueNotFoundAsync()
        {
            yield return new MessageResponse
            {
                ResponseType = MessageResponseType.NotFound
            };
        }

        private async ValueTask RemoveGatewayAsync(Guid siteId)
        {
            // TryRemove lets only one caller take the gateway, so a stop and a close event for the
            // same site dispose it once.
            if (_gateways.TryRemove(siteId, out var gateway))
            {
                _logger.Log(LogType.Verbose, $"Removing and disposing Queue Gateway for site {gateway.SiteName} ({gateway.SiteId})");

                await DisposeGatewayAsync(gateway).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Raised by the gateway when its streaming connection is lost; the site then stays
        /// unregistered until StartAsync is called for it again.
        /// </summary>
        private async void HandleGatewayClosed(object sender, GatewayClosedEventArgs e)
        {
            _logger.Log(LogType.Error, $"Lost streaming connection to site {e.SiteName} ({e.SiteId}). Removing and disposing Queue Gateway for site.");
            await RemoveGatewayAsync(e.SiteId).ConfigureAwait(false);
        }

        private void HandleSiteConnectionChanged(object sender, SiteConnectedEventArgs e)
        {
            if (e.IsConnected)
            {
                _logger.Log(LogType.Success, $"Started streaming messages to site {e.SiteName} ({e.SiteId})");
            }
            else
            {
                _logger.Log(LogType.Warning, $"Lost streaming connection to site {e.SiteName} ({e.SiteId})");
            }

            // Raised after logging, so each connected-sites stream gets a fresh hub state for
            // every change.
            SiteConnectionChanged?.Invoke(this, e);
        }

        public async ValueTask DisposeAsync()
        {
            // The snapshot is cleared from the dictionary first, so lookups made during disposal
            // already find no gateway.
            var gateways = _gateways.Values.ToList();
            _gateways.Clear();

            foreach (var gateway in gateways)
            {
                await DisposeGatewayAsync(gateway).ConfigureAwait(false);
            }
        }

        private async ValueTask DisposeGatewayAsync(IQueueGateway gateway)
        {
            // Null is accepted because StartAsync passes the replaced gateway, which is null when
            // there was none.
            if (gateway == null) { return; }

            try
            {
                // Unsubscribing first matters: a Closed event raised while an old gateway is
                // disposed would otherwise run RemoveGatewayAsync for its site id and remove the
                // newer gateway registered under the same id.
                gateway.SiteConnectionChanged -= HandleSiteConnectionChanged;
                gateway.Closed -= HandleGatewayClosed;
                await gateway.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one failing gateway does not stop
                // DisposeAsync from disposing the rest, and StartAsync still rethrows the start
                // failure rather than the disposal error.
                _logger.LogException(ex, 0, $"Error while disposing server for site id '{gateway.SiteId}'");
            }
        }
    }
}
