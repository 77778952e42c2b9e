using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using System.Threading.Tasks;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    /// <summary>
    /// Generic HTTP request abstraction that returns the response as an HttpResponse.
    /// </summary>
    public interface IHttpCall
    {

        /// <summary>
        /// Method for invoking any http call request
        /// </summary>
        /// <param name="request">Address and data for http call</param>
        /// <returns>HttpResponse</returns>
        Task<HttpResponse> Request(HttpRequest request);
    }
}
