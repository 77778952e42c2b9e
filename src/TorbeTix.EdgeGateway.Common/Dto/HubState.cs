/*
 * Data contract holding a port number and a list of connected site entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorbeTix.EdgeGateway.Common.Dto
{
    [DataContract]
    public class HubState
    {
        [DataMember(Order = 1)]
        public int PortNumber { get; set; }
        [DataMember(Order = 2)]
        public List<string> ConnectedSites { get; set; }
    }
}
