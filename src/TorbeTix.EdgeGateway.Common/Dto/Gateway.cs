/*
 * Data-contract record of one edge gateway whose members keep fixed serialization orders 1 to 10.
 * HttpCallProxy joins request paths onto CloudUrl, builds invoker channels from EdgeGatewayHost
 * and EdgeGatewayPort, and copies SiteId into each request it sends.
 */
using System;
using System.Runtime.Serialization;

namespace TorbeTix.EdgeGateway.Common.Dto
{
    [DataContract]
    public class Gateway
    {
        [DataMember(Order = 1)]
        public string Email { get; set; }
        [DataMember(Order = 2)]
        public string Password { get; set; }
        [DataMember(Order = 3)]
        public string[] Scopes { get; set; }
        [DataMember(Order = 4)]
        public string ClientId { get; set; }
        [DataMember(Order = 5)]
        public string TenantId { get; set; }
        [DataMember(Order = 6)]
        public string CloudUrl { get; set; }
        [DataMember(Order = 7)]
        public string EdgeGatewayHost { get; set; }
        [DataMember(Order = 8)]
        public int EdgeGatewayPort { get; set; }
        [DataMember(Order = 9)]
        public string Name { get; set; }
        [DataMember(Order = 10)] 
        public Guid SiteId { get; set; }
    }
}
