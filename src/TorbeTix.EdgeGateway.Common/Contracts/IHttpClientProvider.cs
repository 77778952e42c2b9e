/*
 * Exposes an HttpClient through a property for code that sends requests.
 */
using System.Net.Http;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IHttpClientProvider
    {
        HttpClient HttpClient { get; }
    }
}
