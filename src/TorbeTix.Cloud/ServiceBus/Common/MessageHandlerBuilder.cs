// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server.Dto;

namespace TorbeTix.Cloud.ServiceBus.Common
{
    /// <summary>
    /// Handles one received queue message; a non-null result is a reply to send back.
    /// </summary>
    public delegate ValueTask<QueueMessage> QueueMessageHandler(QueueMessage message, IMessageConverter converter, IMessagePack pack);

    /// <summary>
    /// Collects the handlers for one-way messages, one per data type.
    /// </summary>
    public interface IMessageHandlerBuilder
    {
        IMessageHandlerBuilder AddHandler<TData>(Func<Message<TData>, ValueTask> handler);
        IReadOnlyDictionary<string, QueueMessageHandler> Build();
    }

    public class MessageHandlerBuilder : IMessageHandlerBuilder
    {
        private readonly Dictionary<string, QueueMessageHandler> _handlers = new();

        public IMessageHandlerBuilder AddHandler<TData>(Func<Message<TData>, ValueTask> handler)
        {
            _handlers[MessageConverter.GetDataType(typeof(TData))] = async (message, converter, pack) =>
            {
                await handler(converter.ToMessage<TData>(message, pack)).ConfigureAwait(false);
                return null;
            };
            return this;
        }

        public IReadOnlyDictionary<string, QueueMessageHandler> Build() => new Dictionary<string, QueueMessageHandler>(_handlers);
    }
}
