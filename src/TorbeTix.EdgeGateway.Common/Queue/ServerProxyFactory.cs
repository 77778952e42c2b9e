/*
 * Assembles an IServer for a gateway configuration. It resolves a request-handler builder and a
 * message-handler builder from the service provider and awaits the caller's two registration
 * callbacks on them, request handlers first. It then resolves a message pack and sets its key from
 * the server configuration. Finally it passes the built handler sets, the pack, and the shared
 * channel cache, converter and logger to a new ServerProxy.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Server;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Logger;

namespace TorbeTix.EdgeGateway.Common.Queue
{
    /// <summary>
    /// Makes a <see cref="ServerProxy"/> with its own handler builders and message pack.
    /// </summary>
    public class ServerProxyFactory : IServerProxyFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IChannelCache _channelCache;
        private readonly IMessageConverter _messageConverter;
        private readonly IServiceLogger _logger;

        public ServerProxyFactory(IServiceProvider serviceProvider, IChannelCache channelCache, IMessageConverter messageConverter, IServiceLogger logger)
        {
            _serviceProvider = serviceProvider;
            _channelCache = channelCache;
            _messageConverter = messageConverter;
            _logger = logger;
        }

        /// <summary>
        /// Both callbacks are awaited before either builder's Build runs, so everything they
        /// register is in place when the handler sets are built. An exception from either callback
        /// propagates to the caller, and no proxy is made.
        /// </summary>
        public async ValueTask<IServer> Create(EdgeGatewayConfiguration configuration,
            Func<IMessageRequestHandlerBuilder, ValueTask> registerRequestHandlers,
            Func<IMessageHandlerBuilder, ValueTask> registerMessageHandlers)
        {
            var requestHandlerBuilder = _serviceProvider.GetRequiredService<IMessageRequestHandlerBuilder>();
            var messageHandlerBuilder = _serviceProvider.GetRequiredService<IMessageHandlerBuilder>();
            await registerRequestHandlers(requestHandlerBuilder).ConfigureAwait(false);
            await registerMessageHandlers(messageHandlerBuilder).ConfigureAwait(false);

            var messagePack = _serviceProvider.GetRequiredService<IMessagePack>();
            messagePack.UpdateKey(configuration.ServerConfiguration.EncryptionKey);

            return new ServerProxy(configuration, _channelCache, _messageConverter, messagePack,
                requestHandlerBuilder.Build(), messageHandlerBuilder.Build(), _logger);
        }
    }
}
