// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Server.Dto;

namespace TorbeTix.Cloud.ServiceBus.Server
{
    /// <summary>
    /// A site's queue server: receives the site's messages into the registered handlers and
    /// sends messages, encrypted with the queue key.
    /// </summary>
    public interface IServer : IAsyncDisposable
    {
        event EventHandler ReceiverConnectionResumed;
        event EventHandler<ReceiverException> ReceiverDisconnected;

        Task StartAsync();
        ValueTask<Result> SendMessageAsync<TData>(Message<TData> message, CancellationToken cancellationToken = default);
        ValueTask UpdateEncryptionKeyAsync(byte[] key);
    }
}

namespace TorbeTix.Cloud.ServiceBus.Server.Dto
{
    /// <summary>
    /// A message for one recipient.
    /// </summary>
    public class Message<TData>
    {
        public Message(string recipientEmail, TData data)
        {
            RecipientEmail = recipientEmail;
            Data = data;
        }

        public string RecipientEmail { get; }
        public TData Data { get; }
        public string SenderEmail { get; set; }
        public string CorrelationId { get; set; }
    }
}

namespace TorbeTix.Cloud.ServiceBus.Server.Factory
{
    /// <summary>
    /// A site's queue and its encryption key.
    /// </summary>
    public class ServerConfiguration
    {
        public ServerConfiguration(Guid siteId, string queueName, string queueNamespace, byte[] encryptionKey)
        {
            SiteId = siteId;
            QueueName = queueName;
            QueueNamespace = queueNamespace;
            EncryptionKey = encryptionKey;
        }

        public Guid SiteId { get; }
        public string QueueName { get; }
        public string QueueNamespace { get; }
        public byte[] EncryptionKey { get; }
        public TimeSpan ConnectionIdleTimeout { get; set; }
    }
}
