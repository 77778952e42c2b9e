/*
 * Adds a header naming the module type to every outgoing client call, whether it is blocking,
 * unary, client-streaming, server-streaming or duplex. Each override passes on a copy of the call
 * context that carries the header.
 */
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace TorbeTix.EdgeGateway.Common.Grpc
{
    /// <summary>
    /// Adds the module type header to every call, so the host knows which module the call is for.
    /// </summary>
    public class Win911ModuleInterceptor : Interceptor
    {
        /// <summary>
        /// This is the metadata key the header is sent under.
        /// </summary>
        public const string ModuleTypeHeader = "win911-module-type";
        private readonly string _moduleType;

        public Win911ModuleInterceptor(string moduleType)
        {
            _moduleType = moduleType;
        }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(TRequest request, ClientInterceptorContext<TRequest, TResponse> context, BlockingUnaryCallContinuation<TRequest, TResponse> continuation) =>
            continuation(request, WithHeader(context));

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(TRequest request, ClientInterceptorContext<TRequest, TResponse> context, AsyncUnaryCallContinuation<TRequest, TResponse> continuation) =>
            continuation(request, WithHeader(context));

        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(TRequest request, ClientInterceptorContext<TRequest, TResponse> context, AsyncServerStreamingCallContinuation<TRequest, TResponse> continuation) =>
            continuation(request, WithHeader(context));

        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(ClientInterceptorContext<TRequest, TResponse> context, AsyncClientStreamingCallContinuation<TRequest, TResponse> continuation) =>
            continuation(WithHeader(context));

        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(ClientInterceptorContext<TRequest, TResponse> context, AsyncDuplexStreamingCallContinuation<TRequest, TResponse> continuation) =>
            continuation(WithHeader(context));

        private ClientInterceptorContext<TRequest, TResponse> WithHeader<TRequest, TResponse>(ClientInterceptorContext<TRequest, TResponse> context)
            where TRequest : class where TResponse : class
        {
            // When the caller gave no headers, a new collection is used. Otherwise the header is
            // added to the caller's own Metadata object. Metadata keeps duplicate entries, so a
            // header that is already present gains a second value.
            var headers = context.Options.Headers ?? new Metadata();
            // A null module type is sent as an empty value.
            headers.Add(ModuleTypeHeader, _moduleType ?? string.Empty);
            // The context cannot be changed in place, so a new one is built with the same method
            // and host; WithHeaders returns options holding the headers.
            return new ClientInterceptorContext<TRequest, TResponse>(context.Method, context.Host, context.Options.WithHeaders(headers));
        }
    }
}
