/*
 * Channel is null when ChannelCacheItem failed to create one or is being disposed.
 */
using Grpc.Net.Client;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
	public class ChannelRecreatedEventArgs
	{
		public string Host { get; }
		public GrpcChannel Channel { get; }

		public ChannelRecreatedEventArgs(string host, GrpcChannel channel)
		{
			Host = host;
			Channel = channel;
		}
	}
}
