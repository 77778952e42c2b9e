/*
 * Protobuf contract for a start request bundling a site name, a connection configuration and the
 * gateway to use.
 */
using ProtoBuf;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.EdgeGateway.Common.Dto;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    [ProtoContract]
    public class StartRequest
    {
        [ProtoMember(1)]
        public string SiteName { get; set; }
        [ProtoMember(2)]
        public ConnectionConfiguration Configuration { get; set; }
        [ProtoMember(3)]
        public Gateway Gateway { get; set; }
    }
}
