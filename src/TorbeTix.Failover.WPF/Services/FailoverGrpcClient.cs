using Grpc.Net.Client;
using ProtoBuf.Grpc.Client;
using TorbeTix.Failover.Common.ServiceContracts;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.BusinessCore.Security;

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
        /// Opens an HTTP/2 channel over TLS to the failover runtime at machineName:port with this
        /// program's certificate; the runtime's certificate is accepted only when its thumbprint is
        /// among the trusted ones. Throws when the certificate or the thumbprints cannot be loaded.
        /// </summary>
        public FailoverGrpcClient(string machineName, int port, ICertificateManager certificateManager)
        {
            // Run off the caller's thread, so a UI caller cannot deadlock on the awaits inside.
            GenericResult<X509Certificate2> certificateResult = Task.Run(() => GetCertificate(certificateManager)).GetAwaiter().GetResult();
            if (!certificateResult.Succeeded)
            {
                throw new InvalidOperationException(certificateResult.Error);
            }

            var handler = certificateManager.CreateClientHandler(certificateResult.Result);

            _channel = GrpcChannel.ForAddress($"https://{machineName}:{port}", new GrpcChannelOptions { HttpHandler = handler, DisposeHttpClient = true });
            ConfigurationService = _channel.CreateGrpcService<IFailoverConfigurationService>();
            MonitoringService = _channel.CreateGrpcService<IFailoverMonitoringService>();
            ControlService = _channel.CreateGrpcService<IFailoverControlService>();
            TestService = _channel.CreateGrpcService<IFailoverTestService>();
        }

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
