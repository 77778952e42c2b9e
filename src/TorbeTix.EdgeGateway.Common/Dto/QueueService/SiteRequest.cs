using System;
using ProtoBuf;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    /// <summary>
    /// Names the site a stop, ping or receive call is for.
    /// </summary>
    [ProtoContract]
    public class SiteRequest
    {
        [ProtoMember(1)]
        public Guid SiteId { get; set; }
    }
}
