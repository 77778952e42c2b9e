using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.BusinessCore.Interfaces
{
    /// <summary>
    /// The certificate this program presents on its TLS links, and the thumbprints of the
    /// certificates it trusts at the other end.
    /// </summary>
    public interface ICertificateManager
    {
        Task<GenericResult<X509Certificate2>> GetCertificate();

        /// <summary>
        /// Reads the trusted thumbprints; with <paramref name="allowEmpty"/> false an empty list
        /// is a failure.
        /// </summary>
        Task<GenericResult> LoadThumbprints(bool allowEmpty);

        /// <summary>
        /// Whether the certificate's thumbprint is among the loaded trusted ones.
        /// </summary>
        bool IsTrusted(X509Certificate2 certificate);
    }
}
