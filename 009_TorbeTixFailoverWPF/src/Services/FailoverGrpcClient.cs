using Grpc.Net.Client;
using TorbeTix.Failover.Common.ServiceContracts;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.WPF.Services
{
    public class FailoverGrpcClient : IDisposable
    {
        private readonly GrpcChannel _channel;

        public IFailoverConfigurationService ConfigurationService { get; }

        public IFailoverMonitoringService MonitoringService { get; }

        public IFailoverControlService ControlService { get; }

        public IFailoverTestService TestService { get; }

        /// <summary>
        /// Succeeds only if both the certificate and its thumbprints load. A certificate failure
        /// returns before thumbprints are loaded. On success the original certificate result is
        /// returned.
        /// </summary>
        protected virtual async Task<GenericResult<X509Certificate2>> GetCertificate(ICertificateManager certificateManager)
        {
            GenericResult<X509Certificate2> certificateResult = await certificateManager.GetCertificate();
            if (!certificateResult.Succeeded)
            {
                return new GenericResult<X509Certificate2>(false, "Failed to load certificate: " + certificateResult.Error);
            }
            GenericResult thumbprintResult = await certificateManager.LoadThumbprints(false);
            if (!thumbprintResult.Succeeded)
            {
                return new GenericResult<X509Certificate2>(false, "Failed to load certificate Thumbprints. " + thumbprintResult.Error);
            }
            return certificateResult;
        
        }

        public void Dispose()
        {
            _channel?.Dispose();
        }
    }
}
