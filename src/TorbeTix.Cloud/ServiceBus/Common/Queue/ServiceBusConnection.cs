// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;

namespace TorbeTix.Cloud.ServiceBus.Common.Queue
{
    /// <summary>
    /// An event whose handlers are awaited.
    /// </summary>
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    /// <summary>
    /// A receiver failure of a Service Bus connection.
    /// </summary>
    public class ReceiverException : Exception
    {
        public ReceiverException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class MessageReceivedInternalEventArgs : EventArgs
    {
        public MessageReceivedInternalEventArgs(QueueMessage message)
        {
            Message = message;
        }

        public QueueMessage Message { get; }
    }

    /// <summary>
    /// One site's link to its Service Bus queue: receives the site's messages once initialized
    /// and sends messages for it.
    /// </summary>
    public interface IServiceBusConnection : IAsyncDisposable
    {
        event AsyncEventHandler<MessageReceivedInternalEventArgs> MessageReceived;
        event EventHandler<ReceiverException> ReceiverDisconnected;
        event EventHandler ReceiverConnectionResumed;

        ValueTask InitializeAsync();
        ValueTask<Result> SendAsync(QueueMessage message, CancellationToken cancellationToken);
        ValueTask<Result> SendWithConfirmationAsync(QueueMessage message, SendOptions options, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Makes the connection for a site's queue.
    /// </summary>
    public interface IServiceBusConnectionFactory
    {
        IServiceBusConnection Create(ConnectionConfiguration configuration);
    }
}
