using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TELTATRA.BusinessCore.MessageData;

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
            var handler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new X509CertificateCollection { certificate },
                    RemoteCertificateValidationCallback = (_, serverCertificate, _, _) =>
                        serverCertificate != null && _certificateManager.IsTrusted(serverCertificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(serverCertificate.GetRawCertData()))
                }
            };

            return new GenericResult<HttpMessageHandler>(handler);
        }
    }
}
