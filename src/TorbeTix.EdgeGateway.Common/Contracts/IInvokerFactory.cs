/*
 * Creates an invoker for a class-constrained service interface type, bound to a channel
 * configuration.
 */
using TorbeTix.EdgeGateway.Common.Grpc;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IInvokerFactory
    {
        IInvoker<TServiceInterface> Create<TServiceInterface>(ChannelConfiguration configuration) where TServiceInterface : class;
    }
}
