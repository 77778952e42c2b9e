/*
 * Data-contract response from the remote HTTP service, also built locally to report a not-started
 * proxy or a failed invocation.
 */
using System.Net;
using System.Runtime.Serialization;

namespace TorbeTix.EdgeGateway.Common.Dto.HttpService
{
    [DataContract]
    public class HttpResponse
    {
        [DataMember(Order = 1)]
        public bool IsSuccessStatusCode { get; set; }
        [DataMember(Order = 2)]
        public string ReasonPhrase { get; set; }
        [DataMember(Order = 3)]
        public int HttpStatusCode { get; set; }
        [DataMember(Order = 4)]
        public string Content { get; set; }
        [DataMember(Order = 5)] 
        public bool InitializationRequired { get; set; }

        /// <summary>
        /// Not serialized; it casts the raw integer, so a locally built response gives 0.
        /// </summary>
        [IgnoreDataMember]
        public HttpStatusCode StatusCode => (HttpStatusCode)HttpStatusCode;
    }
}
