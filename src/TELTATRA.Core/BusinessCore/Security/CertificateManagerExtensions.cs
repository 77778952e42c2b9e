using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.Interfaces;

namespace TELTATRA.BusinessCore.Security
{
    /// <summary>
    /// The two ends of a TLS link as every part here builds them from an <see cref="ICertificateManager"/>.
    /// </summary>
    public static class CertificateManagerExtensions
    {
        /// <summary>
        /// HTTP/2 over TLS presenting <paramref name="certificate"/>; the server's certificate is
        /// accepted only when its thumbprint is among the trusted ones.
        /// </summary>
        public static SocketsHttpHandler CreateClientHandler(this ICertificateManager certificateManager, X509Certificate2 certificate) => new()
        {
            EnableMultipleHttp2Connections = true,
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { certificate },
                RemoteCertificateValidationCallback = (_, serverCertificate, _, _) =>
                    serverCertificate != null && certificateManager.IsTrusted(serverCertificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(serverCertificate.GetRawCertData()))
            }
        };

        /// <summary>
        /// A server's certificate, once it and the trusted thumbprints have loaded; a server cannot
        /// start without both, so a failure throws.
        /// </summary>
        public static async Task<X509Certificate2> GetServerCertificateAsync(this ICertificateManager certificateManager)
        {
            var certificate = await certificateManager.GetCertificate().ConfigureAwait(false);
            if (!certificate.Succeeded)
                throw new InvalidOperationException(certificate.Error);
            var thumbprints = await certificateManager.LoadThumbprints(false).ConfigureAwait(false);
            if (!thumbprints.Succeeded)
                throw new InvalidOperationException(thumbprints.Error);
            return certificate.Result;
        }
    }
}
