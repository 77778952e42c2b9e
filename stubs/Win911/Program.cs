// Stands in for a WIN-911 system: one HTTPS server (certificate from Certificate:Path, clients
// must present a trusted one) with the navigation, status and dispatcher services.
// State from the command line: --Port, --Host, --Status (None|Healthy|Warning|Error),
// --FailureConditionMet, --Active, --IntervalSeconds.
using Microsoft.AspNetCore.Server.Kestrel.Https;
using ProtoBuf.Grpc.Server;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Security;

namespace Win911.Stub
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var app = await BuildAsync(args);
            await app.RunAsync();
        }

        public static async Task<WebApplication> BuildAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var state = new Win911State(builder.Configuration);

            var certificateManager = new CertificateManager(new AppSettings(builder.Configuration, null));
            var certificate = await certificateManager.GetServerCertificateAsync();

            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(state.Port, listen => listen.UseHttps(https =>
            {
                https.ServerCertificate = certificate;
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.ClientCertificateValidation = (clientCertificate, _, _) => certificateManager.IsTrusted(clientCertificate);
            })));

            builder.Services.AddSingleton(state);
            builder.Services.AddSingleton<NavigationMapService>();
            builder.Services.AddSingleton<StatusRuntime>();
            builder.Services.AddSingleton<DispatcherService>();
            builder.Services.AddCodeFirstGrpc();

            var app = builder.Build();
            app.MapGrpcService<NavigationMapService>();
            app.MapGrpcService<StatusRuntime>();
            app.MapGrpcService<DispatcherService>();
            return app;
        }
    }
}
