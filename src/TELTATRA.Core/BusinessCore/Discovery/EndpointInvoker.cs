/*
 * Wraps one code-first gRPC call on a module endpoint. It asks the Endpoint for a call invoker,
 * builds a typed client from it and runs the caller's delegate. A failed invoker result or any
 * thrown exception becomes a failed GenericResult.
 */
using System;
using System.Threading.Tasks;
using ProtoBuf.Grpc.Client;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.BusinessCore.Discovery
{
    /// <summary>
    /// Calls a code-first gRPC service on an <see cref="Endpoint"/> and turns every failure
    /// (no channel, transport error, fault) into a failed result.
    /// </summary>
    public class EndpointInvoker<TService> where TService : class
    {
        private readonly NoActionPortMismatch _portMismatch;
        private readonly ILogger _logger;

        public EndpointInvoker(NoActionPortMismatch portMismatch, ILogger logger)
        {
            _portMismatch = portMismatch;
            _logger = logger;
        }

        public async Task<GenericResult<TResult>> TryInvokeAsync<TResult>(Func<TService, Task<TResult>> call, Endpoint endpoint)
        {
            try
            {
                // Passing false reuses the endpoint's held channel, so only the endpoint's first
                // call loads the certificate and thumbprints.
                var callInvoker = await endpoint.GetCallInvoker(false);
                // The invoker's failure and error text are copied into the typed result, which
                // then has no value.
                if (!callInvoker.Succeeded)
                    return new GenericResult<TResult>(callInvoker);

                var service = callInvoker.Result.CreateGrpcService<TService>();
                return new GenericResult<TResult>(await call(service));
            }
            catch (Exception ex)
            {
                // The logger may be null. The entry names the service type and the module's
                // machine and port.
                _logger?.LogException(ex, 0, $"Call to {typeof(TService).Name} at {endpoint.Module.MachineName}:{endpoint.Module.Port} failed");
                return new GenericResult<TResult>(false, ex.Message);
            }
        }
    }
}
