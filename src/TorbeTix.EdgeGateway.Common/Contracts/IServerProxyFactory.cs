using System;
using System.Threading.Tasks;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Server;
using TorbeTix.EdgeGateway.Common.Dto;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IServerProxyFactory
    {
        /// <summary>
        /// Makes an unstarted server that reaches the site's queue through the gateway host.
        /// </summary>
        ValueTask<IServer> Create(EdgeGatewayConfiguration configuration,
            Func<IMessageRequestHandlerBuilder, ValueTask> registerRequestHandlers,
            Func<TorbeTix.Cloud.ServiceBus.Common.IMessageHandlerBuilder, ValueTask> registerMessageHandlers);
    }
}
