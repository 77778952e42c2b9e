using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Server;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.Failover.Runtime.Activity;
using TorbeTix.Failover.Runtime.Failover;
using TorbeTix.Failover.Runtime.Monitoring;
using TorbeTix.Failover.Runtime.Services;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.Security;
using TELTATRA.Extensions;
using ILogger = TELTATRA.BusinessCore.Interfaces.ILogger;

namespace TorbeTix.Failover.Runtime
{
    /// <summary>
    /// Starts the runtime: Kestrel over HTTPS with the certificate from settings (clients must
    /// present a trusted one), the four failover services on code-first gRPC, and the monitoring
    /// and automatic failover (<see cref="FailoverCoordinator"/>) of the systems named in the
    /// failover settings file (Failover:SettingsFile).
    /// </summary>
    public class Program
    {
        public const string SettingsFileKey = "Failover:SettingsFile";

        public static async Task Main(string[] args)
        {
            var app = await BuildAsync(args);
            await app.RunAsync();
        }

        public static async Task<WebApplication> BuildAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            var appSettings = new AppSettings(builder.Configuration, null);
            ServiceLogger.InitializeLogger(appSettings);
            var serviceLogger = new ServiceLogger();
            ILogger logger = serviceLogger;
            // The host's own messages go to the same logger.
            builder.Logging.ClearProviders();
            builder.Logging.AddProvider(new ServiceLoggerProvider(serviceLogger));

            var certificateManager = new CertificateManager(appSettings);
            var certificate = await certificateManager.GetServerCertificateAsync();

            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
            {
                https.ServerCertificate = certificate;
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.ClientCertificateValidation = (clientCertificate, _, _) => certificateManager.IsTrusted(clientCertificate);
            }));

            var settingsFile = Path.Combine(builder.Environment.ContentRootPath, appSettings.TryGetValue(SettingsFileKey, "failover-settings.json"));

            builder.Services.AddSingleton(logger);
            builder.Services.AddSingleton<IAppSettings>(appSettings);
            builder.Services.AddSingleton<ICertificateManager>(certificateManager);
            builder.Services.AddSingleton<IAsyncLockFactory, AsyncLockFactory>();
            var settingsModel = new FailoverSettingsModel(settingsFile);
            builder.Services.AddSingleton<IFailoverSettingsModel>(settingsModel);
            // Module endpoints are given no navigation invoker: nothing here calls one.
            builder.Services.AddSingleton<IExternalServiceFactory>(services => new ExternalServiceFactory(
                logger, appSettings, certificateManager, services.GetRequiredService<IAsyncLockFactory>(), null));
            builder.Services.AddSingleton<IActivityControllerFactory, ActivityControllerFactory>();
            builder.Services.AddSingleton<IStatusObserverFactory, StatusObserverFactory>();
            builder.Services.AddSingleton<FailoverCoordinator>();
            builder.Services.AddHostedService(services => services.GetRequiredService<FailoverCoordinator>());
            builder.Services.AddSingleton<FailoverTestService>();
            builder.Services.AddSingleton<FailoverConfigurationService>();
            builder.Services.AddSingleton<FailoverMonitoringService>();
            builder.Services.AddSingleton<FailoverControlService>();
            builder.Services.AddCodeFirstGrpc();

            var app = builder.Build();
            app.MapGrpcService<FailoverTestService>();
            app.MapGrpcService<FailoverConfigurationService>();
            app.MapGrpcService<FailoverMonitoringService>();
            app.MapGrpcService<FailoverControlService>();

            // Monitoring and automatic failover start with the runtime, not with the first client:
            // the coordinator wires itself only on OnUpdate, so it is handed the settings read from
            // the file once.
            app.Services.GetRequiredService<FailoverCoordinator>();
            settingsModel.RaiseUpdate();
            logger.Log(LogType.INFO, 0, $"Failover runtime started; settings file {settingsFile}");
            return app;
        }
    }
}
