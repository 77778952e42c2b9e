// Stand-in for the remote edge gateway host (the maker's gateway service, not available here).
// It serves, over HTTPS with client certificates, IHttpService (forwards a site's HTTP calls to
// the cloud) and IQueueService (hands every call to 004's QueueGatewayManager), keeps an
// in-memory Service Bus, and serves a minimal cloud endpoint (PUT api/v1/Gateway/RefreshMasterKey)
// over plain HTTP on a second loopback port.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Server;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.Security;
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.CloudApiDto;
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.EdgeGateway.Common.Constants;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Gateways;
using TorbeTix.EdgeGateway.Interfaces;

namespace EdgeGatewayHub;

/// <summary>
/// The running gateway host. Settings: Certificate:Path, Certificate:Password,
/// Certificate:TrustedThumbprints, Server:HubPort (gRPC, default 59111), Server:CloudPort (cloud
/// endpoint, default 59112).
/// </summary>
public sealed class EdgeGatewayHost : IAsyncDisposable
{
    public const string CloudPortKey = "Server:CloudPort";
    public const string HubPortKey = "Server:HubPort";

    private readonly WebApplication _app;

    private EdgeGatewayHost(WebApplication app, int hubPort, int cloudPort)
    {
        _app = app;
        HubPort = hubPort;
        CloudPort = cloudPort;
    }

    public int HubPort { get; }
    public int CloudPort { get; }
    public string CloudUrl => $"http://127.0.0.1:{CloudPort}";
    public IServiceProvider Services => _app.Services;
    public InMemoryServiceBus ServiceBus => _app.Services.GetRequiredService<InMemoryServiceBus>();

    /// <summary>
    /// The last key the cloud endpoint issued for each site.
    /// </summary>
    public ConcurrentDictionary<Guid, QueueInfo> IssuedKeys { get; } = new();

    /// <summary>
    /// Starts the host on 127.0.0.1; args are configuration switches (--Server:HubPort=59111 ...).
    /// </summary>
    public static async Task<EdgeGatewayHost> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(5));

        var appSettings = new AppSettings(builder.Configuration, new ServiceLogger());
        var certificateManager = new CertificateManager(appSettings);
        var certificate = await certificateManager.GetServerCertificateAsync().ConfigureAwait(false);

        var hubPort = appSettings.TryGetValue(HubPortKey, 59111);
        var cloudPort = appSettings.TryGetValue(CloudPortKey, 59112);

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, hubPort, listen =>
            {
                listen.Protocols = HttpProtocols.Http2;
                listen.UseHttps(https =>
                {
                    https.ServerCertificate = certificate;
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.ClientCertificateValidation = (clientCertificate, _, _) => certificateManager.IsTrusted(clientCertificate);
                });
            });
            kestrel.Listen(IPAddress.Loopback, cloudPort, listen => listen.Protocols = HttpProtocols.Http1);
        });

        builder.Services.AddSingleton<IAppSettings>(appSettings);
        builder.Services.AddSingleton<ICertificateManager>(certificateManager);
        builder.Services.AddSingleton<IServiceLogger, ServiceLogger>();
        builder.Services.AddSingleton<InMemoryServiceBus>();
        builder.Services.AddSingleton<IServiceBusConnectionFactory>(services => services.GetRequiredService<InMemoryServiceBus>());
        builder.Services.AddSingleton<IQueueGatewayFactory, QueueGatewayFactory>();
        builder.Services.AddSingleton<IQueueGatewayManager, QueueGatewayManager>();
        builder.Services.AddSingleton<HttpService>();
        builder.Services.AddSingleton<QueueService>();
        builder.Services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        builder.Services.AddCodeFirstGrpc();

        var app = builder.Build();
        var host = new EdgeGatewayHost(app, hubPort, cloudPort);

        app.MapGrpcService<HttpService>();
        app.MapGrpcService<QueueService>();
        app.MapPut("/api/v1/Gateway/RefreshMasterKey", (HttpContext context) => host.RefreshMasterKey(context))
            .RequireHost($"*:{cloudPort}");

        await app.StartAsync().ConfigureAwait(false);
        return host;
    }

    /// <summary>
    /// The cloud's key renewal: a new random 256-bit key for the site named by the query, which
    /// must match the SiteId header the gateway host adds.
    /// </summary>
    private IResult RefreshMasterKey(HttpContext context)
    {
        if (!Guid.TryParse(context.Request.Query["siteId"], out var siteId))
            return Results.BadRequest(new GenericResult(false, "siteId is missing"));
        if (!Guid.TryParse(context.Request.Headers[StringConstants.HeaderSiteId], out var headerSiteId) || headerSiteId != siteId)
            return Results.Json(new GenericResult(false, "The SiteId header does not name the site"), statusCode: StatusCodes.Status403Forbidden);

        var queueInfo = new QueueInfo
        {
            Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            KeyDate = DateTime.Now
        };
        IssuedKeys[siteId] = queueInfo;
        return Results.Json(new GenericResult<QueueInfo>(queueInfo));
    }

    public async ValueTask DisposeAsync()
    {
        // The gateways go first: that ends the sites' receive streams, which would otherwise hold
        // up the server's stop.
        await _app.Services.GetRequiredService<IQueueGatewayManager>().DisposeAsync().ConfigureAwait(false);
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
