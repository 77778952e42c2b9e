/*
 * Data contract carrying only the type of a ping response.
 */
using System.Runtime.Serialization;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    [DataContract]
    public class PingResponse
    {
        [DataMember(Order = 1)]
        public PingResponseType ResponseType { get; set; }
    }
}
