using TorbeTix.EdgeGateway.Common.Dto;
using System.Threading.Tasks;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using TorbeTix.Cloud.Common;

namespace TorbeTix.EdgeGateway.Common.Communication
{
    /// <summary>
    /// Http proxy to get information which is required for queue manager
    /// </summary>
    public interface IHttpCallProxy
    {
        /// <summary>
        /// Set gateway on the server to be able to get queue connection on the getters
        /// </summary>
        /// <returns>if the current gateway was set</returns>
        Task<GenericResult> SetGatewayAsync(Gateway gateway);

        /// <summary>
        /// Method for invoking http get methods
        /// </summary>
        /// <param name="requestUri">Http address and parameters</param>
        /// <param name="gateway">Gateway for the request</param>
        /// <returns>HttpResponse</returns>
        Task<HttpResponse> GetAsync(string requestUri, Gateway gateway = null);

        /// <summary>
        /// Method for invoking http post methods
        /// </summary>
        /// <param name="requestUri">Http address and parameters</param>
        /// <param name="jsonString">serialized data into json string</param>
        /// <param name="gateway">Gateway for the request</param>
        /// <returns>HttpResponse</returns>
        Task<HttpResponse> PostAsync(string requestUri, string jsonString, Gateway gateway = null);

        /// <summary>
        /// Method for invoking http put methods
        /// </summary>
        /// <param name="requestUri">Http address and parameters</param>
        /// <param name="jsonString">serialized data into json string</param>
        /// <param name="gateway">Gateway for the request</param>
        /// <returns>HttpResponse</returns>
        Task<HttpResponse> PutAsync(string requestUri, string jsonString, Gateway gateway = null);

        /// <summary>
        /// Method for invoking http delete methods
        /// </summary>
        /// <param name="requestUri">Http address and parameters</param>
        /// <param name="gateway">Gateway for the request</param>
        /// <returns>HttpResponse</returns>
        Task<HttpResponse> DeleteAsync(string requestUri, Gateway gateway = null);
    }

}
