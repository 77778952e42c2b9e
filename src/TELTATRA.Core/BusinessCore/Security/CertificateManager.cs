/*
 * Supplies this program's TLS certificate and its trust list from settings. GetCertificate reads
 * the PKCS#12 file again on every call. LoadThumbprints parses the configured list and replaces
 * the set that IsTrusted checks. Until LoadThumbprints has run that set is empty, so IsTrusted
 * returns false for every certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.BusinessCore.Security
{
    /// <summary>
    /// Loads the certificate from the PFX file named by <c>Certificate:Path</c> (password in
    /// <c>Certificate:Password</c>) and the trusted thumbprints from
    /// <c>Certificate:TrustedThumbprints</c> (separated by ',' or ';').
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        public const string PathKey = "Certificate:Path";
        public const string PasswordKey = "Certificate:Password";
        public const string TrustedThumbprintsKey = "Certificate:TrustedThumbprints";

        private readonly IAppSettings _appSettings;
        /// <summary>
        /// Within this class the set is only ever replaced whole and never changed in place, so
        /// IsTrusted reads either the old set or the new one, and volatile makes the new reference
        /// visible to other threads. Thumbprints match ignoring case.
        /// </summary>
        private volatile HashSet<string> _thumbprints = new(StringComparer.OrdinalIgnoreCase);

        public CertificateManager(IAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public Task<GenericResult<X509Certificate2>> GetCertificate()
        {
            var path = _appSettings.TryGetValue<string>(PathKey, null);
            if (string.IsNullOrWhiteSpace(path))
                return Task.FromResult(new GenericResult<X509Certificate2>(false, $"No certificate file is set ({PathKey})."));

            try
            {
                var password = _appSettings.TryGetValue<string>(PasswordKey, null);
                // The password is null when its setting is missing. A load error, such as a
                // missing file or a wrong password, is caught below and returned with the path.
                return Task.FromResult(new GenericResult<X509Certificate2>(X509CertificateLoader.LoadPkcs12FromFile(path, password)));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new GenericResult<X509Certificate2>(false, $"Unable to load certificate '{path}': {ex.Message}"));
            }
        }

        public Task<GenericResult> LoadThumbprints(bool allowEmpty)
        {
            // A missing setting becomes an empty string. For example, "AB12, ,cd34;" gives two
            // entries, AB12 and cd34, because pieces that are blank after trimming are dropped.
            var thumbprints = (_appSettings.TryGetValue<string>(TrustedThumbprintsKey, null) ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The set is stored even when the new list is empty, so a call that reports failure
            // still clears the previous trust list.
            _thumbprints = new HashSet<string>(thumbprints, StringComparer.OrdinalIgnoreCase);

            // allowEmpty decides only the reported outcome, since the set is already stored.
            if (!allowEmpty && _thumbprints.Count == 0)
                return Task.FromResult(new GenericResult(false, $"No trusted certificate thumbprints are set ({TrustedThumbprintsKey})."));
            return Task.FromResult(new GenericResult(true));
        }

        /// <summary>
        /// A null certificate is never trusted.
        /// </summary>
        public bool IsTrusted(X509Certificate2 certificate) =>
            certificate != null && _thumbprints.Contains(certificate.Thumbprint);
    }
}
