// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server.Dto;

namespace TorbeTix.Cloud.ServiceBus.Common
{
    /// <summary>
    /// Converts between a <see cref="Message{TData}"/> and the <see cref="QueueMessage"/> that
    /// travels, whose body is the data packed by an <see cref="IMessagePack"/>.
    /// </summary>
    public interface IMessageConverter
    {
        QueueMessage ToQueueMessage<TData>(Message<TData> message, IMessagePack pack);
        Message<TData> ToMessage<TData>(QueueMessage message, IMessagePack pack);
    }

    public class MessageConverter : IMessageConverter
    {
        /// <summary>
        /// The name a data type travels under.
        /// </summary>
        public static string GetDataType(Type type) => type.FullName;

        public QueueMessage ToQueueMessage<TData>(Message<TData> message, IMessagePack pack) => new()
        {
            CorrelationId = string.IsNullOrEmpty(message.CorrelationId) ? Guid.NewGuid().ToString() : message.CorrelationId,
            RecipientEmail = message.RecipientEmail,
            SenderEmail = message.SenderEmail,
            DataType = GetDataType(typeof(TData)),
            Body = pack.Pack(message.Data)
        };

        public Message<TData> ToMessage<TData>(QueueMessage message, IMessagePack pack)
        {
            if (message.DataType != GetDataType(typeof(TData)))
                throw new InvalidOperationException($"Message {message.CorrelationId} carries {message.DataType}, not {GetDataType(typeof(TData))}.");

            return new Message<TData>(message.RecipientEmail, pack.Unpack<TData>(message.Body))
            {
                SenderEmail = message.SenderEmail,
                CorrelationId = message.CorrelationId
            };
        }
    }
}
