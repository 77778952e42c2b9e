// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorbeTix.Cloud.ServiceBus.Server.Dto;

namespace TorbeTix.Cloud.ServiceBus.Common.Queue
{
    /// <summary>
    /// Collects the handlers for requests, one per request type; each answer goes back to the
    /// request's sender under the request's correlation id.
    /// </summary>
    public interface IMessageRequestHandlerBuilder
    {
        IMessageRequestHandlerBuilder AddHandler<TRequest, TResponse>(Func<Message<TRequest>, ValueTask<TResponse>> handler);
        IReadOnlyDictionary<string, QueueMessageHandler> Build();
    }

    public class MessageRequestHandlerBuilder : IMessageRequestHandlerBuilder
    {
        private readonly Dictionary<string, QueueMessageHandler> _handlers = new();

        public IMessageRequestHandlerBuilder AddHandler<TRequest, TResponse>(Func<Message<TRequest>, ValueTask<TResponse>> handler)
        {
            _handlers[MessageConverter.GetDataType(typeof(TRequest))] = async (message, converter, pack) =>
            {
                var request = converter.ToMessage<TRequest>(message, pack);
                var response = await handler(request).ConfigureAwait(false);
                return converter.ToQueueMessage(new Message<TResponse>(request.SenderEmail, response)
                {
                    SenderEmail = request.RecipientEmail,
                    CorrelationId = request.CorrelationId
                }, pack);
            };
            return this;
        }

        public IReadOnlyDictionary<string, QueueMessageHandler> Build() => new Dictionary<string, QueueMessageHandler>(_handlers);
    }
}
