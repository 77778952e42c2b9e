/*
 * Sends HTTP requests to a cloud URL through a remote service reached by an invoker, using either
 * the gateway stored by SetGatewayAsync or one passed with the call. SetGatewayAsync stores the
 * gateway, builds the shared invoker for its host and port, and initializes the remote hub with
 * it. On the stored path, a response flagged InitializationRequired causes one re-initialization
 * and a single retry. A call with an explicit gateway gets a fresh invoker and no retry.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorbeTix.Cloud.Common;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using TorbeTix.EdgeGateway.Common.Enumerations;
using TorbeTix.EdgeGateway.Common.Grpc;
using TorbeTix.EdgeGateway.Common.ServiceContracts;
using TELTATRA.BusinessCore.Helpers;

namespace TorbeTix.EdgeGateway.Common.Communication
{
    public class HttpCallProxy : IHttpCallProxy
    {
        private const string ServiceInvocationError = "Unable to communicate. Please verify firewall, network, and certificate trust settings.";
        private readonly ILogger _logger;
        private readonly IInvokerFactory _invokerFactory;
        /// <summary>
        /// Shared invoker for the stored gateway; it starts null, so stored-path requests answer
        /// "not started" until SetGatewayAsync builds it.
        /// </summary>
        private readonly Concurrent<IInvoker<IHttpService>> _invoker = new(null);
        private readonly Concurrent<Gateway> _gateway = new(null);

        public HttpCallProxy(IInvokerFactory invokerFactory, ILogger logger)
        {
            _invokerFactory = invokerFactory;
            _logger = logger;
        }

        public async Task<GenericResult> SetGatewayAsync(Gateway gateway)
        {
            // The gateway is stored before the null check, so passing null clears it and later
            // stored-path requests return "not started", even though the previous invoker stays.
            _gateway.TryUpdate(_ => gateway);

            if (gateway == null)
            {
                return new GenericResult(true);
            }

            // Rebuilt from the new gateway's host and port, replacing any invoker made for an
            // earlier gateway.
            _invoker.TryUpdate(_ =>
            {
                return _invokerFactory.Create<IHttpService>(new ChannelConfiguration(gateway.EdgeGatewayHost, gateway.EdgeGatewayPort));
            });

            // A failed initialization is returned to the caller, but the gateway and invoker stay
            // stored.
            return await InitializeHubAsync().ConfigureAwait(false);
        }

        public async Task<HttpResponse> GetAsync(string requestUri, Gateway gateway = null)
        {
            return await RequestAsync(HttpVerbType.Get, requestUri, gateway, null).ConfigureAwait(false);
        }

        public async Task<HttpResponse> PostAsync(string requestUri, string jsonString, Gateway gateway = null)
        {
            return await RequestAsync(HttpVerbType.Post, requestUri, gateway, jsonString).ConfigureAwait(false);
        }

        public async Task<HttpResponse> PutAsync(string requestUri, string jsonString, Gateway gateway = null)
        {
            return await RequestAsync(HttpVerbType.Put, requestUri, gateway, jsonString).ConfigureAwait(false);
        }

        public async Task<HttpResponse> DeleteAsync(string requestUri, Gateway gateway = null)
        {
            return await RequestAsync(HttpVerbType.Delete, requestUri, gateway, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Trims trailing slashes from CloudUrl and leading ones from requestUri and joins them
        /// with one slash, so "base/" and "/items" give "base/items"; requestUri must not be null.
        /// </summary>
        private async Task<HttpResponse> RequestAsync(HttpVerbType type, string requestUri, Gateway gateway, string content)
        {
            if (gateway == null)
            {
                var currentGateway = _gateway.Value;

                // Without a gateway the address stays relative, and the request below answers that
                // the proxy is not started.
                return await RequestAsync(new HttpRequest(type, new Uri($"{currentGateway?.CloudUrl.TrimEnd('/')}/{requestUri.TrimStart('/')}", UriKind.RelativeOrAbsolute))
                {
                    Content = content,
                    Gateway = currentGateway,
                    SiteId = currentGateway?.SiteId ?? Guid.Empty
                }).ConfigureAwait(false);
            }

            // An explicit gateway bypasses the stored state; its CloudUrl must form an absolute
            // URI, because this Uri constructor accepts no relative address.
            return await RequestAsync(gateway,
                new HttpRequest(type, new Uri($"{gateway.CloudUrl.TrimEnd('/')}/{requestUri.TrimStart('/')}"))
                {
                    Content = content,
                    Gateway = gateway,
                    SiteId = gateway.SiteId
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the stored gateway and invoker once, so a concurrent SetGatewayAsync does not
        /// change which invoker this call and its retry use.
        /// </summary>
        private async Task<HttpResponse> RequestAsync(HttpRequest request)
        {
            var currentGateway = _gateway.Value;
            var invoker = _invoker.Value;

            if (invoker == null || currentGateway == null)
            {
                return new HttpResponse
                {
                    IsSuccessStatusCode = false,
                    Content = "HttpCallProxy is not started"
                };
            }

            var response = await ExecuteRequestAsync(invoker, request).ConfigureAwait(false);

            // InitializationRequired comes from the remote service; a failed invocation leaves it
            // false, so transport errors are not retried.
            if (!response.InitializationRequired)
            {
                return response;
            }

            var initializationResult = await InitializeHubAsync().ConfigureAwait(false);

            // If re-initialization fails, the first response is returned instead of the
            // initialization error.
            if (!initializationResult.Succeeded)
            {
                return response;
            }

            // Exactly one retry with the same invoker; a second InitializationRequired response is
            // returned as it is.
            return await ExecuteRequestAsync(invoker, request).ConfigureAwait(false);
        }

        private async Task<HttpResponse> RequestAsync(Gateway gateway, HttpRequest request)
        {
            if (string.IsNullOrWhiteSpace(gateway?.EdgeGatewayHost))
            {
                return new HttpResponse
                {
                    IsSuccessStatusCode = false,
                    Content = "Edge Gateway host name is null"
                };
            }

            // A new invoker is built for each call from this gateway's host and port; the stored
            // invoker and gateway are neither used nor changed.
            var invoker = _invokerFactory.Create<IHttpService>(new ChannelConfiguration(gateway.EdgeGatewayHost, gateway.EdgeGatewayPort));

            return await ExecuteRequestAsync(invoker, request).ConfigureAwait(false);
        }

        private async Task<HttpResponse> ExecuteRequestAsync(IInvoker<IHttpService> invoker, HttpRequest request)
        {
            var result = await invoker.TryAsync(service => service.SendRequestAsync(request)).ConfigureAwait(false);

            if (result.Succeeded)
            {
                return result.Result;
            }

            _logger.LogError(ServiceInvocationError);

            // This fallback leaves IsSuccessStatusCode false, HttpStatusCode 0 and
            // InitializationRequired false, with the error text as its content.
            return new HttpResponse
            {
                Content = ServiceInvocationError
            };
        }

        /// <summary>
        /// Sends the stored gateway to the service's InitializeAsync; SetGatewayAsync calls it, and
        /// so does a response that asks for initialization.
        /// </summary>
        private async Task<GenericResult> InitializeHubAsync()
        {
            var gateway = _gateway.Value;
            var invoker = _invoker.Value;

            if (invoker == null || gateway == null)
            {
                return new GenericResult(false, "HttpCallProxy is not started");
            }

            var result = await invoker.TryAsync(service => service.InitializeAsync(gateway)).ConfigureAwait(false);

            if (!result.Succeeded)
            {
                _logger.LogError(ServiceInvocationError);

                return new GenericResult(false, ServiceInvocationError);
            }

            return result;
        }
    }
}
