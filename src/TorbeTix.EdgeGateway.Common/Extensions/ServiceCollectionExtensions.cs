/*
 * Registers the edge gateway's services in a dependency injection container: message conversion,
 * compression, serialization and encryption, request handler builders, logging, invoker and
 * channel management, and the HTTP proxy and queue manager. Every registration uses a TryAdd form,
 * so a service the host registered earlier keeps its own implementation. Calling this twice adds
 * nothing new.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TorbeTix.Cloud.Crypto;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Compression;
using TorbeTix.Cloud.ServiceBus.Common.Http;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Serialization;
using TorbeTix.Cloud.ServiceBus.Server.Factory;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Grpc;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Common.Queue;
using TELTATRA.Extensions;

namespace TorbeTix.EdgeGateway.Common.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddEdgeGateway(this IServiceCollection services)
        {
            services.TryAddSingleton<IServerProxyFactory, ServerProxyFactory>();

            services.TryAddSingleton<IHttpMessageConverter, HttpMessageConverter>();
            services.TryAddSingleton<IHash, Hash>();
            services.TryAddSingleton<IMessageCompressor, DeflateMessageCompressor>();
            services.TryAddSingleton<IMessageSerializer, ProtoBufMessageSerializer>();
            services.TryAddSingleton<IMessageEncryption, AuthenticatedEncryption>();
            // Transient, unlike the converters around it, so each resolution gets a new instance.
            services.TryAddTransient<IMessagePack, MessagePack>();
            services.TryAddSingleton<IMessageConverter, MessageConverter>();

            services.TryAddTransient<IMessageRequestHandlerBuilder, MessageRequestHandlerBuilder>();
            services.TryAddTransient<IMessageHandlerBuilder, MessageHandlerBuilder>();

            services.TryAddSingleton<IServiceLogger, ServiceLogger>();
            // Both logger interfaces resolve to the same IServiceLogger singleton instead of
            // creating separate loggers; the non-generic ILogger is what HttpCallProxy receives.
            services.TryAddSingleton<TELTATRA.BusinessCore.Interfaces.ILogger>(_ => _.GetRequiredService<IServiceLogger>());
            services.TryAddSingleton<ILogger>(_ => _.GetRequiredService<IServiceLogger>());
            services.TryAddSingleton<IAsyncLockFactory, AsyncLockFactory>();

            services.TryAddSingleton<IInvokerFactory, InvokerFactory>();
            services.TryAddSingleton<IChannelCache, ChannelCache>();
            services.TryAddSingleton<IChannelCacheItemFactory, ChannelCacheItemFactory>();
            services.TryAddSingleton<IChannelFactory, ChannelFactory>();
            services.TryAddSingleton<TELTATRA.BusinessCore.Interfaces.ICertificateManager, TELTATRA.BusinessCore.Security.CertificateManager>();
            services.TryAddSingleton<TELTATRA.BusinessCore.Interfaces.ICryptoHelper, TELTATRA.BusinessCore.Helpers.CryptoHelper>();

            // Singleton, so the gateway stored through SetGatewayAsync is shared by every consumer
            // in the container.
            services.TryAddSingleton<IHttpCallProxy, HttpCallProxy>();
            services.TryAddSingleton<IQueueManager, QueueManager>();
            services.TryAddTransient<IKeyRefresh, KeyRefresh>();

            // Adds the provider alongside other ILoggerProvider registrations, skipping it only if
            // this same implementation is already registered.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ServiceLoggerProvider>());

            // Returns the collection so further registrations can be chained.
            return services;
        }
    }
}
