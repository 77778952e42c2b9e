/*
 * Starts the failover runtime and the stub systems in process for the failover tests, and reaches
 * the runtime over gRPC. Harness makes one self-signed certificate in a temporary directory when
 * the class is first used and passes it to every app and client as command-line switches.
 * StartWin911 and StartRuntime build and start a WebApplication on ports the caller gives or that
 * are free. StartRuntime also writes the runtime's settings file and returns a Runtime record that
 * owns the app, a RuntimeClient and that file's path. WaitForState reads the runtime's monitoring
 * stream until a state matches or time runs out.
 */
using System.Net;
using Grpc.Net.Client;
using ProtoBuf.Grpc.Client;
using TorbeTix.Failover.Common.ServiceContracts;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.Failover.Common.DTOs;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Security;
using TELTATRA.Status.Contracts;

namespace Failover.Tests;

/// <summary>
/// Starts the runtime and WIN-911 stand-ins in process on free loopback ports, all with one
/// self-signed certificate made for the test run.
/// </summary>
public static class Harness
{
    private const string Password = "test";
    private static readonly string Directory = System.IO.Directory.CreateTempSubdirectory("failover-tests").FullName;
    public static readonly string PfxPath = Path.Combine(Directory, "failover.pfx");
    /// <summary>
    /// Static fields are set in textual order, so Directory and PfxPath exist before
    /// MakeCertificate writes the PFX. Placing Thumbprint above PfxPath would make the write fail
    /// on a null path.
    /// </summary>
    public static readonly string Thumbprint = MakeCertificate();

    private static string MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from one day back to one day ahead; the names cover localhost and 127.0.0.1.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(PfxPath, certificate.Export(X509ContentType.Pfx, Password));
        return certificate.Thumbprint;
    }

    /// <summary>
    /// Each switch and its value are separate arguments, the form the command-line configuration
    /// provider reads.
    /// </summary>
    public static string[] CertificateArgs =>
        ["--Certificate:Path", PfxPath, "--Certificate:Password", Password, "--Certificate:TrustedThumbprints", Thumbprint];

    /// <summary>
    /// Settings as the runtime and the client read them: the certificate, no ServiceLogger sinks.
    /// </summary>
    public static AppSettings Settings()
    {
        // loggingFlags None keeps the ServiceLogger from writing anywhere.
        var configuration = new ConfigurationBuilder().AddCommandLine([.. CertificateArgs, "--loggingFlags", "None"]).Build();
        return new AppSettings(configuration, null);
    }

    public static ServiceLogger Logger()
    {
        // The static logger is configured before the instance is made.
        ServiceLogger.InitializeLogger(Settings());
        return new ServiceLogger();
    }

    /// <summary>
    /// Port 0 lets the system choose; the port is released again before the caller binds it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Names a new JSON file in the shared temporary directory.
    /// </summary>
    public static string TempFile() => Path.Combine(Directory, Guid.NewGuid().ToString("N") + ".json");

    public static async Task<WebApplication> StartWin911(int port, OverallStatus status, bool failureConditionMet = false, bool active = false, string host = "localhost", double intervalSeconds = 0.5)
    {
        // IntervalSeconds is formatted with the invariant culture, so 0.5 stays "0.5" on machines
        // whose culture would write "0,5".
        var app = await Win911.Stub.Program.BuildAsync([
            "--Port", $"{port}", "--Host", host, "--Status", $"{status}", "--FailureConditionMet", $"{failureConditionMet}",
            "--Active", $"{active}", "--IntervalSeconds", intervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "--Logging:LogLevel:Default", "None", .. CertificateArgs]);
        await app.StartAsync();
        return app;
    }

    public static int RefusedLicenseChecks(this WebApplication win911) =>
        Volatile.Read(ref win911.Services.GetRequiredService<Win911.Stub.Win911State>().RefusedLicenseChecks);

    /// <summary>
    /// The runtime as its Program builds it, with a settings file naming the two systems.
    /// </summary>
    public static async Task<Runtime> StartRuntime(int primaryPort, int secondaryPort, bool automaticFailover = false)
    {
        var settingsFile = TempFile();
        // With $$, single braces are literal JSON and double braces are the interpolation holes.
        // For example, ports 5001 and 5002 with automaticFailover false give "PrimarySystemPort":
        // 5001, "SecondarySystemPort": 5002 and "IsAutomaticFailoverEnabled": false.
        File.WriteAllText(settingsFile, $$"""
            { "PrimarySystemHost": "localhost", "PrimarySystemPort": {{primaryPort}},
              "SecondarySystemHost": "localhost", "SecondarySystemPort": {{secondaryPort}},
              "IsAutomaticFailoverEnabled": {{(automaticFailover ? "true" : "false")}}, "ActivateSecondaryMinutesThreshold": 0 }
            """);
        // The runtime gets its own free port and is reached over HTTPS on localhost.
        var port = FreePort();
        var app = await TorbeTix.Failover.Runtime.Program.BuildAsync([
            "--Urls", $"https://localhost:{port}", "--Failover:SettingsFile", settingsFile,
            "--loggingFlags", "None", "--Logging:LogLevel:Default", "None", .. CertificateArgs]);
        await app.StartAsync();
        return new Runtime(app, new RuntimeClient("localhost", port), settingsFile);
    }

    public static async Task Stop(this WebApplication app)
    {
        // Stopping is bounded to five seconds before the app is disposed.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await app.StopAsync(timeout.Token);
        await app.DisposeAsync();
    }

    /// <summary>
    /// The first state on the monitoring stream that matches, or a failure naming the last one.
    /// </summary>
    public static async Task<FailoverStateDto> WaitForState(this RuntimeClient client, Func<FailoverStateDto, bool> match, int seconds = 15)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        FailoverStateDto last = null;
        try
        {
            await foreach (var state in client.MonitoringService.GetFailoverStateStream(timeout.Token))
            {
                last = state;
                if (match(state))
                    return state;
            }
        }
        catch (Exception) when (timeout.IsCancellationRequested)
        {
        }

        // Reached when the stream ends or the timeout passes. Assert.Fail throws, so the return
        // below is never reached.
        Assert.Fail($"No matching state within {seconds} s; last: {Describe(last?.PrimarySystemStatus)} / {Describe(last?.SecondarySystemStatus)}");
        return null;
    }

    private static string Describe(SystemStatusDto status) =>
        status == null ? "none" : $"{status.Host} {status.HealthStatus} {status.ActivityStatus}";
}

public sealed record Runtime(WebApplication App, RuntimeClient Client, string SettingsFile) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app is stopped.
        Client.Dispose();
        await App.Stop();
    }
}

/// <summary>
/// The runtime's four services, reached the way 009's FailoverGrpcClient reaches them: one
/// HTTPS channel with the test certificate, the runtime's certificate checked by thumbprint.
/// </summary>
public sealed class RuntimeClient : IDisposable
{
    private readonly GrpcChannel _channel;

    public RuntimeClient(string machineName, int port)
    {
        var certificateManager = new CertificateManager(Harness.Settings());
        // The certificate manager's async calls are waited on synchronously, since a constructor
        // cannot await.
        var certificate = certificateManager.GetCertificate().GetAwaiter().GetResult();
        certificateManager.LoadThumbprints(false).GetAwaiter().GetResult();
        var handler = certificateManager.CreateClientHandler(certificate.Result);
        // With DisposeHttpClient set, disposing the channel also disposes the client built on the
        // handler.
        _channel = GrpcChannel.ForAddress($"https://{machineName}:{port}", new GrpcChannelOptions { HttpHandler = handler, DisposeHttpClient = true });
        // All four service proxies share the one channel.
        ConfigurationService = _channel.CreateGrpcService<IFailoverConfigurationService>();
        MonitoringService = _channel.CreateGrpcService<IFailoverMonitoringService>();
        ControlService = _channel.CreateGrpcService<IFailoverControlService>();
        TestService = _channel.CreateGrpcService<IFailoverTestService>();
    }

    public IFailoverConfigurationService ConfigurationService { get; }
    public IFailoverMonitoringService MonitoringService { get; }
    public IFailoverControlService ControlService { get; }
    public IFailoverTestService TestService { get; }

    public void Dispose() => _channel.Dispose();
}
