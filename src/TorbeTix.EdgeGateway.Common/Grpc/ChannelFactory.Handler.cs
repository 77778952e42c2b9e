using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.BusinessCore.Security;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
    public partial class ChannelFactory
    {
        /// <summary>
        /// HTTP/2 over TLS with the client certificate; the server's certificate is accepted only
        /// when its thumbprint is among the trusted ones.
        /// </summary>
        protected virtual GenericResult<HttpMessageHandler> CreateSocketsHandler(X509Certificate2 certificate)
        {
            return new GenericResult<HttpMessageHandler>(_certificateManager.CreateClientHandler(certificate));
        }
    }
}
