// Starts the edge gateway host stand-in until Ctrl+C. Example:
//   dotnet run --project stubs/EdgeGatewayHub -- --Certificate:Path=hub.pfx --Certificate:Password=secret
//       --Certificate:TrustedThumbprints=<thumbprint> --Server:HubPort=59111 --Server:CloudPort=59112
using EdgeGatewayHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TELTATRA.BusinessCore.Helpers;
using TorbeTix.EdgeGateway.Common.Logger;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
ServiceLogger.InitializeLogger(new AppSettings(configuration, new ServiceLogger()));

await using var host = await EdgeGatewayHost.StartAsync(args);
Console.WriteLine($"Edge gateway host stand-in: gRPC https://127.0.0.1:{host.HubPort}, cloud {host.CloudUrl}. Ctrl+C stops it.");

// Ctrl+C or SIGTERM stops the host.
var stopping = host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
await Task.Delay(Timeout.Infinite, stopping).ContinueWith(_ => { });
