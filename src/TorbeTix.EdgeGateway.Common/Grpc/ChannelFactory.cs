/*
 * Builds TLS gRPC channels to a host and reports failure as an unsuccessful GenericResult rather
 * than an exception. CreateChannel asks CreateHttpMessageHandlerAsync for a handler. That method
 * loads the client certificate and thumbprints through GetCertificateAsync, then passes the
 * certificate to CreateSocketsHandler. The first failing step's result is wrapped and returned, so
 * its error text reaches the caller. IsWinHttpHandlerSupported decides from the registry's Windows
 * build whether WinHttpHandler can be used, and answers false whenever it cannot tell.
 */
using Grpc.Net.Client;
using Microsoft.Win32;
using ProtoBuf.Meta;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Logger;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
	public partial class ChannelFactory : IChannelFactory
	{
		private readonly ICertificateManager _certificateManager;
		private readonly IServiceLogger _logger;

		static ChannelFactory()
		{
			// Runs once per process before first use and changes protobuf-net's shared default
			// model, so every serializer on that model may treat types with a Parse method and
			// ToString as strings.
			RuntimeTypeModel.Default.AllowParseableTypes = true;
		}
		public ChannelFactory(ICertificateManager certificateManager, IServiceLogger logger)
		{
			_certificateManager = certificateManager;
			_logger = logger;
		}

		public virtual async Task<GenericResult<GrpcChannel>> CreateChannel(ChannelConfiguration configuration)
		{
			var createHttpMessageHandlerResult = await CreateHttpMessageHandlerAsync(configuration.Host);

			// The handler result's success flag and error are carried into a channel result, and
			// no channel is built.
			if (!createHttpMessageHandlerResult.Succeeded)
				return new GenericResult<GrpcChannel>(createHttpMessageHandlerResult);

			return new GenericResult<GrpcChannel>(
				GrpcChannel.ForAddress($"https://{configuration.Host}", new GrpcChannelOptions
				{
					HttpHandler = createHttpMessageHandlerResult.Result,
					// The handler is made for this channel alone, so it goes with the channel.
					DisposeHttpClient = true,
					MaxReceiveMessageSize = configuration.MaxReceiveMessageSizeInBytes,
					MaxSendMessageSize = configuration.MaxSendMessageSizeInBytes
				}));
		}

		/// <summary>
		/// Virtual, so a subclass can swap how the handler is made; a certificate failure stops
		/// before any handler exists.
		/// </summary>
		protected virtual async ValueTask<GenericResult<HttpMessageHandler>> CreateHttpMessageHandlerAsync(string host)
		{
			var certificateResult = await GetCertificateAsync(host);

			if (!certificateResult.Succeeded)
				return new GenericResult<HttpMessageHandler>(certificateResult);

			return CreateSocketsHandler(certificateResult.Result);

		}

		protected virtual async ValueTask<GenericResult<X509Certificate2>> GetCertificateAsync(string host)
		{
			// The certificate is loaded first; only when that succeeds are the thumbprints loaded,
			// and only the certificate result is returned.
			var certificateResult = await _certificateManager.GetCertificate();

			if (!certificateResult.Succeeded)
				return new GenericResult<X509Certificate2>(false, $"Unable to create Channel for {host}. Failed to load certificate: {certificateResult.Error}");

			// A thumbprint failure fails the whole call even though a certificate was already
			// loaded.
			var localDbResult = await _certificateManager.LoadThumbprints(false);

			if (!localDbResult.Succeeded)
				return new GenericResult<X509Certificate2>(false, $"Failed to load certificate Thumbprints. {localDbResult.Error}");

			return certificateResult;
		}

		/// <summary>
		/// Worked cases: a server on build 17763 needs UBR 1490 or higher, so UBR 1400 gives false.
		/// A server on 20348 needs UBR 0, so it gives true. A client on 19045 is below 22000, so it
		/// gives false.
		/// </summary>
		protected bool IsWinHttpHandlerSupported()
		{
			try
			{

				const string CurrentBuildNumberValueName = "CurrentBuildNumber";
				const string RegKeyWindowsNtCurrent = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

				// Operating System Version                   Build
				// Windows Server 2019                        17763
				// Windows 10 1809                            17763
				// ------------------------------------------------
				// Windows Server 2022                        20348
				// Windows 11 21H2                            22000

				var currentBuildNumberValue = (string)Registry.GetValue(RegKeyWindowsNtCurrent, CurrentBuildNumberValueName, "0");
				// Registry.GetValue returns null when the key itself is missing, so the
				// null-conditional StartsWith below treats that as not a server.
				var installationType = (string)Registry.GetValue(RegKeyWindowsNtCurrent, "InstallationType", "");
				// The RegKey named "UBR" gives the Update Build Revision number.
				var updateBuildRevision = (int)Registry.GetValue(RegKeyWindowsNtCurrent, "UBR", 0);

				// "Server" and "Server Core" installations are both servers.
				var isWindowsServer = installationType?.StartsWith("Server", System.StringComparison.OrdinalIgnoreCase) == true;

				// A non-numeric build string is logged and answered as unsupported instead of
				// throwing.
				if (!int.TryParse(currentBuildNumberValue, out var currentBuildNumber))
				{
					_logger.Log(LogType.Exception,$"Failed to determine if WinHttpHandler is supported, using gRPC-WEB instead: Failed to convert {CurrentBuildNumberValueName} value '{currentBuildNumberValue}' to integer");
					return false;
				}

				var winHttpHandlerMinBuildNumber = isWindowsServer ? 17763 : 22000;
				// Only server build 17763 needs a minimum update revision; all other builds pass
				// on any UBR.
				var winHttpHandlerMinUpdate = isWindowsServer ? (currentBuildNumber == 17763 ? 1490 : 0) : 0;

				return currentBuildNumber >= winHttpHandlerMinBuildNumber && updateBuildRevision >= winHttpHandlerMinUpdate;
			}
			catch (System.Exception ex)
			{
				// A failing read or cast, such as a missing or non-integer UBR value, ends here
				// and is answered as unsupported.
				_logger.LogException(ex, 0, $"Failed to determine if WinHttpHandler is supported, using gRPC-WEB instead. Error reading registry to find Windows version.\n{ex}");
				return false;
			}
		}


	}
}
