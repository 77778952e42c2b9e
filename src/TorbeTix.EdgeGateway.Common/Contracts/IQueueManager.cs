/*
 * Contract for a queue connection that is started with gateway and queue info plus optional
 * handler-registration delegates. It reports Connected and Disconnected, exposes whether it is
 * started, sends typed messages to an address and returns a GenericResult, and is stopped with
 * StopAsync or released through asynchronous disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.CloudApiDto;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.Cloud.ServiceBus.Server.Factory;
using TorbeTix.EdgeGateway.Common.Dto;

namespace TorbeTix.EdgeGateway.Common.Contracts
{

    public interface IQueueManager : IAsyncDisposable
    {
        event EventHandler<ReceiverException> Disconnected;
        event EventHandler Connected;
        bool IsStarted { get; }

        /// <summary>
        /// Both handler delegates are optional.
        /// </summary>
        ValueTask StartAsync(Gateway configuration, QueueInfo queueInfo, Func<IMessageRequestHandlerBuilder, ValueTask> registerRequestHandlers = null, Func<IMessageHandlerBuilder, ValueTask> registerMessageHandlers = null);
        Task StopAsync();
        ValueTask<GenericResult> SendMessageAsync<TData>(Message<TData> message, CancellationToken cancellationToken = default);
    }
}
