/*
 * Protobuf contract for sending one queue message for a site, with its send options and a flag
 * asking for confirmation.
 */
using System;
using ProtoBuf;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    [ProtoContract]
    public class SendRequest
    {
        [ProtoMember(1)]
        public Guid SiteId { get; set; } 
        [ProtoMember(2)]
        public QueueMessage Message { get; set; }
        [ProtoMember(3)]
        public SendOptions SendOptions { get; set; }
        [ProtoMember(4)]
        public bool WithConfirmation { get; set; }
    }
}
