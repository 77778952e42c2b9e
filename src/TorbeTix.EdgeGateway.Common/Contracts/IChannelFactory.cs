/*
 * Creates a gRPC channel for a configuration asynchronously, returning the channel or a failure
 * inside a GenericResult.
 */
using Grpc.Core;
using TorbeTix.EdgeGateway.Common.Grpc;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IChannelFactory
    {
        Task<GenericResult<global::Grpc.Net.Client.GrpcChannel>> CreateChannel(ChannelConfiguration configuration);
    }
}
