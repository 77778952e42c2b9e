using System;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.Interfaces.Services;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.BusinessCore.Security;
using TELTATRA.Extensions;

namespace TELTATRA.BusinessCore.Discovery
{
    /// <summary>
    /// The gRPC link to one module: an HTTPS channel to https://MachineName:Port that presents the
    /// certificate from <see cref="ICertificateManager"/> and accepts only a server certificate
    /// whose thumbprint is trusted. The channel is made on first use and kept until disposed.
    /// </summary>
    public class Endpoint : IDisposable
    {
        private readonly IAsyncLock _lock;
        private readonly IAppSettings _appSettings;
        private readonly ICertificateManager _certificateManager;
        private readonly ILogger _logger;
        private readonly INavigationInvoker<INavigationMapService> _navigationInvoker;
        private GrpcChannel _channel;

        public Endpoint(ModuleInformation module, IAsyncLockFactory lockFactory, IAppSettings appSettings, ICertificateManager certificateManager, ILogger logger, INavigationInvoker<INavigationMapService> navigationInvoker)
        {
            Module = module;
            _lock = lockFactory.Create();
            _appSettings = appSettings;
            _certificateManager = certificateManager;
            _logger = logger;
            _navigationInvoker = navigationInvoker;
        }

        public ModuleInformation Module { get; }

        /// <summary>
        /// A call invoker on the module's channel; <paramref name="recreate"/> drops the channel
        /// held and makes a new one.
        /// </summary>
        public Task<GenericResult<CallInvoker>> GetCallInvoker(bool recreate)
        {
            return _lock.ExecuteAsync(async () =>
            {
                if (_channel != null && !recreate)
                    return new GenericResult<CallInvoker>(_channel.CreateCallInvoker());

                var certificate = await _certificateManager.GetCertificate();
                if (!certificate.Succeeded)
                    return new GenericResult<CallInvoker>(certificate);

                var thumbprints = await _certificateManager.LoadThumbprints(false);
                if (!thumbprints.Succeeded)
                    return new GenericResult<CallInvoker>(thumbprints);

                var handler = _certificateManager.CreateClientHandler(certificate.Result);

                _channel?.Dispose();
                var address = $"https://{Module.MachineName}:{Module.Port}";
                _channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions { HttpHandler = handler, DisposeHttpClient = true });
                return new GenericResult<CallInvoker>(_channel.CreateCallInvoker());
            }).AsTask();
        }

        public void Dispose()
        {
            _channel?.Dispose();
            _channel = null;
            _lock.Dispose();
        }
    }
}
