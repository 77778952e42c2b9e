// The edge gateway in short: start the gateway host stand-in on loopback, wire a site with
// AddEdgeGateway, make one HTTP call through the host to the cloud, then start the site's queue,
// send a message and receive one.
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using EdgeGatewayHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.CloudApiDto;
using TorbeTix.Cloud.ServiceBus.Common;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Extensions;
using TorbeTix.EdgeGateway.Common.Logger;

// A self-signed certificate for both ends, trusted by its thumbprint.
var pfx = Path.Combine(Path.GetTempPath(), $"edgegateway-example-{Guid.NewGuid():N}.pfx");
// Declared outside the using block so the thumbprint outlives the certificate and the RSA key,
// which are disposed at the block's end.
string thumbprint;
using (var rsa = RSA.Create(2048))
{
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    // The validity window runs from a day back to a day ahead, so the certificate is already valid
    // when it is checked moments later.
    using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    // The PFX password matches Certificate:Password below, so the host and the site load this same
    // file.
    File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "example"));
    thumbprint = certificate.Thumbprint;
}

// One dictionary feeds both ends: the host gets it as --Key=Value arguments and the site as
// in-memory configuration, so they share the certificate, the trusted thumbprint and the ports.
var settings = new Dictionary<string, string?>
{
    ["Certificate:Path"] = pfx,
    ["Certificate:Password"] = "example",
    ["Certificate:TrustedThumbprints"] = thumbprint,
    ["Server:HubPort"] = FreePort().ToString(),
    ["Server:CloudPort"] = FreePort().ToString()
};

try
{
    // await using disposes the host when the try block ends, before finally deletes the
    // certificate file.
    await using var hub = await EdgeGatewayHost.StartAsync(settings.Select(s => $"--{s.Key}={s.Value}").ToArray());
    Console.WriteLine($"Gateway host stand-in: gRPC https://127.0.0.1:{hub.HubPort}, cloud {hub.CloudUrl}");

    var services = new ServiceCollection();
    services.AddSingleton<IAppSettings>(new AppSettings(new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), new ServiceLogger()));
    // The site's connections provider returns an empty email list.
    services.AddSingleton<IConnectionsProvider, NoConnections>();
    services.AddEdgeGateway();
    await using var site = services.BuildServiceProvider();

    var gateway = new Gateway
    {
        Name = "Example site",
        SiteId = Guid.NewGuid(),
        EdgeGatewayHost = "127.0.0.1",
        EdgeGatewayPort = hub.HubPort,
        CloudUrl = hub.CloudUrl
    };

    // One HTTP call: the cloud issues the site's queue key.
    var http = site.GetRequiredService<IHttpCallProxy>();
    await http.SetGatewayAsync(gateway);
    // The body is an empty string, so the request carries no payload; only the siteId query
    // parameter identifies the site.
    var response = await http.PutAsync($"api/v1/Gateway/RefreshMasterKey?siteId={gateway.SiteId}", string.Empty);
    Console.WriteLine($"HTTP PUT api/v1/Gateway/RefreshMasterKey -> {response.HttpStatusCode} {response.ReasonPhrase}");
    // Case-insensitive matching lets lower-case JSON names bind to the properties, and the
    // null-forgiving operator assumes the body is never the JSON literal null.
    var queueInfo = JsonSerializer.Deserialize<GenericResult<QueueInfo>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.Result;
    // Name and Namespace are set on the local copy before StartAsync receives it.
    queueInfo.Name = "example-site";
    queueInfo.Namespace = "example";
    Console.WriteLine($"Queue key issued at {queueInfo.KeyDate:u}");

    // The site's queue: send one message, receive one.
    var queue = site.GetRequiredService<IQueueManager>();
    // Bridges the handler callback to the main flow; TrySetResult ignores any later message
    // instead of throwing.
    var received = new TaskCompletionSource<Message<Note>>();
    queue.Connected += (_, _) => Console.WriteLine("Queue connected through the gateway host");
    await queue.StartAsync(gateway, queueInfo, null, handlers =>
    {
        handlers.AddHandler<Note>(message => { received.TrySetResult(message); return default; });
        return default;
    });

    var sent = await queue.SendMessageAsync(new Message<Note>("cloud@example.com", new Note { Text = "Hello from the site" }));
    // Single throws unless exactly one message was recorded on the bus for this site.
    var onBus = hub.ServiceBus.GetSent(gateway.SiteId).Single();
    Console.WriteLine($"Sent: {sent.Succeeded}; on the bus for {onBus.RecipientEmail}, {onBus.Body.Length} encrypted bytes");

    // The cloud side puts a message, packed with the same queue key, on the site's queue.
    var pack = site.GetRequiredService<IMessagePack>();
    // The Base64 queue key from the HTTP call becomes the pack's raw key bytes.
    pack.UpdateKey(Convert.FromBase64String(queueInfo.Key));
    var fromCloud = site.GetRequiredService<IMessageConverter>().ToQueueMessage(new Message<Note>("site", new Note { Text = "Hello from the cloud" }) { SenderEmail = "cloud@example.com" }, pack);
    await hub.ServiceBus.PutAsync(gateway.SiteId, fromCloud);
    // Throws TimeoutException if the handler has not received a message within 15 seconds.
    var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
    Console.WriteLine($"Received from {message.SenderEmail}: {message.Data.Text}");

    await queue.StopAsync();
}
finally
{
    // Runs whether or not a step above threw, so the temporary PFX is removed after the host is
    // disposed.
    File.Delete(pfx);
}

static int FreePort()
{
    // Port 0 asks the OS for any free loopback port, which is read back from the bound endpoint.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
}

[DataContract]
public class Note
{
    /// <summary>
    /// Order 1 fixes Text's position in the data contract.
    /// </summary>
    [DataMember(Order = 1)]
    public string Text { get; set; } = "";
}

public class NoConnections : IConnectionsProvider
{
    public ValueTask<List<string>> GetEmailsAsync() => ValueTask.FromResult(new List<string>());
}
