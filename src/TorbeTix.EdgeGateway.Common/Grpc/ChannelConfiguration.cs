/*
 * Holds one gRPC endpoint's address and message size limits, which ChannelFactory reads when
 * building a channel.
 */
namespace TorbeTix.EdgeGateway.Common.Grpc
{
	public class ChannelConfiguration
	{
		public string MachineNameOrIp { get; }

		public int Port { get; }

		/// <summary>
		/// Port 5001 on "gw1" gives "gw1:5001".
		/// </summary>
		public string Host => $"{MachineNameOrIp}:{Port}";

		/// <summary>
		/// 100 MiB, that is 104,857,600 bytes.
		/// </summary>
		public int MaxReceiveMessageSizeInBytes { get; set; } = 100 * 1024 * 1024;

		public int MaxSendMessageSizeInBytes { get; set; } = 100 * 1024 * 1024;

		public ChannelConfiguration(string machineNameOrIp, int port)
		{
			MachineNameOrIp = machineNameOrIp;
			Port = port;
		}
	}
}
