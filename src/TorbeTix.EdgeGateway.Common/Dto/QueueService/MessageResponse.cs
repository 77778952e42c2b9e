/*
 * Protobuf contract pairing a response type with a queue message.
 */
using ProtoBuf;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    [ProtoContract]
    public class MessageResponse
    {
        [ProtoMember(1)]
        public MessageResponseType ResponseType { get; set; }
        [ProtoMember(2)]
        public QueueMessage QueueMessage { get; set; }
    }
}
