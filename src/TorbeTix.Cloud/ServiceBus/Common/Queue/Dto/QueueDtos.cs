// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using ProtoBuf;

namespace TorbeTix.Cloud.ServiceBus.Common.Queue.Dto
{
    /// <summary>
    /// A message as it travels on the queue; the body is packed (serialised, compressed and
    /// encrypted with the queue key), so only the ends can read it.
    /// </summary>
    [ProtoContract]
    public class QueueMessage
    {
        [ProtoMember(1)]
        public string CorrelationId { get; set; }
        [ProtoMember(2)]
        public string RecipientEmail { get; set; }
        [ProtoMember(3)]
        public string SenderEmail { get; set; }
        [ProtoMember(4)]
        public string DataType { get; set; }
        [ProtoMember(5)]
        public byte[] Body { get; set; }
    }

    /// <summary>
    /// Options of a confirmed send; none are set by the callers.
    /// </summary>
    [ProtoContract]
    public class SendOptions
    {
    }

    /// <summary>
    /// Which queue a site's connection uses.
    /// </summary>
    [ProtoContract]
    public class ConnectionConfiguration
    {
        [ProtoMember(1)]
        public Guid SiteId { get; set; }
        [ProtoMember(2)]
        public string QueueName { get; set; }
        [ProtoMember(3)]
        public string QueueNamespace { get; set; }
    }
}
