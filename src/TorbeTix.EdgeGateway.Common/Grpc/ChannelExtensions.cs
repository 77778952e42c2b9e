/*
 * Builds a typed protobuf-net gRPC client whose calls pass through a Win911ModuleInterceptor
 * tagged with the module type.
 */
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using ProtoBuf.Grpc.Client;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
	public static class ChannelExtensions
	{
		public static TServiceInterface CreateWin911ServiceClient<TServiceInterface>(this GrpcChannel channel, string moduleType)
			where TServiceInterface:class =>
			GrpcClientFactory.CreateGrpcService<TServiceInterface>(channel.Intercept(new Win911ModuleInterceptor(moduleType)));
	}
}
