/*
 * Data-contract request passed to the remote HTTP service, carrying the site, an absolute or
 * relative URI, the verb, the body and the issuing gateway.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using TorbeTix.EdgeGateway.Common.Enumerations;

namespace TorbeTix.EdgeGateway.Common.Dto.HttpService
{
    [DataContract]
    public class HttpRequest
    {
        [DataMember(Order = 1)]
        public Guid SiteId { get; set; }
        [DataMember(Order = 2)]
        public Uri RequestUri { get; set; }
        [DataMember(Order = 3)]
        public HttpVerbType HttpVerb { get; set; }
        [DataMember(Order = 4)]
        public string Content { get; set; }
        [DataMember(Order = 5)]
        public Gateway Gateway { get; set; }
        /// <summary>
        /// Not serialized; it is derived from HttpVerb, and any value outside the four mapped verbs
        /// falls back to GET.
        /// </summary>
        [IgnoreDataMember]
        public HttpMethod HttpMethod =>
            HttpVerb switch
            {
                HttpVerbType.Get => HttpMethod.Get,
                HttpVerbType.Post => HttpMethod.Post,
                HttpVerbType.Put => HttpMethod.Put,
                HttpVerbType.Delete => HttpMethod.Delete,
                _ => HttpMethod.Get
            };

        public HttpRequest(HttpVerbType httpVerb, Uri uri)
        {
            HttpVerb = httpVerb;
            RequestUri = uri;
        }

        /// <summary>
        /// Lets the object be created without arguments, leaving every member at its default.
        /// </summary>
        public HttpRequest()
        {
        }
    }
}
