/*
 * Shared fixtures for the EdgeGateway tests. TestCertificate creates one self-signed certificate
 * per test process in a temporary PFX, and Test passes its path, password and thumbprint into the
 * hub and site settings. Test also picks free loopback ports, builds a hub or a site container,
 * makes gateway and queue descriptions, and converts messages with a queue key. It also points the
 * static ServiceLogger at a file and polls for conditions. Connections supplies the email list the
 * container is given, and EchoServer answers HTTP requests with what it received.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using EdgeGatewayHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TorbeTix.Cloud.Common.CloudApiDto;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Extensions;
using TorbeTix.EdgeGateway.Common.Logger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgeGateway.Tests;

/// <summary>
/// The payload type the queue tests send; its one member carries an explicit DataMember order.
/// </summary>
[DataContract]
public class Greeting
{
    [DataMember(Order = 1)]
    public string Text { get; set; } = "";
}

/// <summary>
/// A self-signed certificate in a temporary PFX, used by the host and the sites alike.
/// </summary>
public static class TestCertificate
{
    public const string Password = "test";
    /// <summary>
    /// Lazy builds the certificate on first use of Path or Thumbprint, and only once, even when
    /// several threads read it.
    /// </summary>
    private static readonly Lazy<(string Path, string Thumbprint)> Pfx = new(Create);

    public static string Path => Pfx.Value.Path;
    public static string Thumbprint => Pfx.Value.Thumbprint;

    private static (string, string) Create()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        // Valid from one day back to seven days ahead, so it is already valid when created.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7));
        // A Guid in the file name keeps each process's PFX separate.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"edgegateway-{Guid.NewGuid():N}.pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, Password));
        return (path, certificate.Thumbprint);
    }
}

public static class Test
{
    /// <summary>
    /// Upper bound for every wait in these tests.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static int FreePort()
    {
        // Binding port 0 makes the system choose an unused port; the listener is stopped at once
        // so the caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Dictionary<string, string?> CertificateSettings() => new()
    {
        ["Certificate:Path"] = TestCertificate.Path,
        ["Certificate:Password"] = TestCertificate.Password,
        ["Certificate:TrustedThumbprints"] = TestCertificate.Thumbprint
    };

    public static IAppSettings Settings(Dictionary<string, string?> values) =>
        new AppSettings(new ConfigurationBuilder().AddInMemoryCollection(values).Build(), new ServiceLogger());

    /// <summary>
    /// Settings become command-line switches such as --Certificate:Password=test, followed by the
    /// two ports.
    /// </summary>
    public static Task<EdgeGatewayHost> StartHubAsync(int hubPort, int cloudPort) =>
        EdgeGatewayHost.StartAsync(CertificateSettings().Select(s => $"--{s.Key}={s.Value}")
            .Append($"--Server:HubPort={hubPort}").Append($"--Server:CloudPort={cloudPort}").ToArray());

    /// <summary>
    /// A site's services as an application wires them: AddEdgeGateway plus its settings and
    /// connections.
    /// </summary>
    public static ServiceProvider SiteServices(IConnectionsProvider? connections = null, Dictionary<string, string?>? settings = null)
    {
        // Starts from the certificate settings; entries in settings override or add to them key by
        // key.
        var values = CertificateSettings();
        foreach (var setting in settings ?? new())
            values[setting.Key] = setting.Value;

        var services = new ServiceCollection();
        services.AddSingleton(Settings(values));
        services.AddSingleton(connections ?? new Connections());
        services.AddEdgeGateway();
        // ValidateOnBuild makes a registration that cannot be built fail here rather than on first
        // use.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>
    /// hubPort overrides the hub's own port, which lets a test point a site at a port where nothing
    /// listens.
    /// </summary>
    public static Gateway Gateway(EdgeGatewayHost hub, string? cloudUrl = null, int? hubPort = null) => new()
    {
        Name = "Site A",
        SiteId = Guid.NewGuid(),
        EdgeGatewayHost = "127.0.0.1",
        EdgeGatewayPort = hubPort ?? hub.HubPort,
        CloudUrl = cloudUrl ?? hub.CloudUrl
    };

    public static QueueInfo QueueInfo(DateTime keyDate) => new()
    {
        Name = "site-a",
        Namespace = "test",
        Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        KeyDate = keyDate
    };

    /// <summary>
    /// The pipeline the ends use, keyed with a Base64 queue key.
    /// </summary>
    public static IMessagePack Pack(IServiceProvider services, string key)
    {
        var pack = services.GetRequiredService<IMessagePack>();
        // The Base64 key is decoded and set on the resolved pack before the converter uses it.
        pack.UpdateKey(Convert.FromBase64String(key));
        return pack;
    }

    public static QueueMessage ToQueueMessage<T>(IServiceProvider services, string key, Message<T> message) =>
        services.GetRequiredService<IMessageConverter>().ToQueueMessage(message, Pack(services, key));

    public static Message<T> FromQueueMessage<T>(IServiceProvider services, string key, QueueMessage message) =>
        services.GetRequiredService<IMessageConverter>().ToMessage<T>(message, Pack(services, key));

    /// <summary>
    /// Points the (static) service logger at a new file; <see cref="StopLogging"/> switches it off.
    /// </summary>
    public static string LogToFile(string loggingFlags = "All", string logSinks = "File")
    {
        // Each call uses a new temporary directory, so a test reads only the entries it wrote.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"edgegateway-{Guid.NewGuid():N}", "log.txt");
        ServiceLogger.InitializeLogger(Settings(new() { ["loggingFlags"] = loggingFlags, ["logSinks"] = logSinks, ["LogFileName"] = path }));
        return path;
    }

    /// <summary>
    /// Flags set to None switch logging off for the tests that follow.
    /// </summary>
    public static void StopLogging() => ServiceLogger.InitializeLogger(Settings(new() { ["loggingFlags"] = "None" }));

    public static async Task<T> EventuallyAsync<T>(Func<T?> probe) where T : class
    {
        var until = DateTime.UtcNow + Timeout;
        while (DateTime.UtcNow < until)
        {
            // Returns the first non-null result; probes run every 50 ms until Timeout has passed,
            // then a TimeoutException is thrown.
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Condition not met in time");
    }
}

public class Connections : IConnectionsProvider
{
    public List<string> Emails { get; } = new();
    /// <summary>
    /// Hands out the same list each time, so a test can change Emails after the container is built.
    /// </summary>
    public ValueTask<List<string>> GetEmailsAsync() => ValueTask.FromResult(Emails);
}

/// <summary>
/// A cloud endpoint on loopback that answers with what it received.
/// </summary>
public sealed class EchoServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public EchoServer()
    {
        Url = $"http://127.0.0.1:{Test.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The serve loop runs in the background; Dispose closes the listener, which makes
        // GetContextAsync throw and ends the loop.
        _ = ServeAsync();
    }

    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // A closed listener ends the loop here.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // The answer is a JSON object holding the method, the path with its query, the body
            // and the SiteId header; Read parses it back.
            var answer = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["method"] = context.Request.HttpMethod,
                ["path"] = context.Request.Url?.PathAndQuery,
                ["body"] = body,
                ["siteId"] = context.Request.Headers["SiteId"]
            });
            // Every request is answered with status 201.
            context.Response.StatusCode = 201;
            var bytes = Encoding.UTF8.GetBytes(answer);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public static Dictionary<string, string?> Read(string content) =>
        JsonSerializer.Deserialize<Dictionary<string, string?>>(content)!;

    public void Dispose() => _listener.Close();
}
