using System.Threading.Tasks;
using ProtoBuf.Grpc.Configuration;
using TorbeTix.Cloud.Common;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;

namespace TorbeTix.EdgeGateway.Common.ServiceContracts
{
    /// <summary>
    /// Served by the remote gateway host: forwards a site's HTTP calls to the cloud.
    /// </summary>
    [Service("TorbeTix.EdgeGateway.HttpService")]
    public interface IHttpService
    {
        /// <summary>
        /// Answers InitializationRequired when the host holds no gateway for the site.
        /// </summary>
        Task<HttpResponse> SendRequestAsync(HttpRequest request);

        /// <summary>
        /// Gives the host the site's gateway so it can serve the site's calls.
        /// </summary>
        Task<GenericResult> InitializeAsync(Gateway gateway);
    }
}
