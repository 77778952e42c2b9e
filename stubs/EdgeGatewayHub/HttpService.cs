// Part of the edge gateway host stand-in: the host's HTTP forwarding service.
using System.Collections.Concurrent;
using System.Text;
using TorbeTix.Cloud.Common;
using TorbeTix.EdgeGateway.Common.Constants;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using TorbeTix.EdgeGateway.Common.ServiceContracts;
using HttpRequest = TorbeTix.EdgeGateway.Common.Dto.HttpService.HttpRequest;
using HttpResponse = TorbeTix.EdgeGateway.Common.Dto.HttpService.HttpResponse;

namespace EdgeGatewayHub;

/// <summary>
/// Holds each initialized site's gateway and forwards the site's HTTP calls to their URI with the
/// SiteId header; a site it holds no gateway for gets InitializationRequired.
/// </summary>
public class HttpService : IHttpService
{
    private readonly ConcurrentDictionary<Guid, Gateway> _gateways = new();
    private readonly HttpClient _httpClient;

    public HttpService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<GenericResult> InitializeAsync(Gateway gateway)
    {
        if (gateway == null || gateway.SiteId == Guid.Empty || string.IsNullOrWhiteSpace(gateway.CloudUrl))
            return Task.FromResult(new GenericResult(false, "The gateway needs a site id and a cloud URL"));

        _gateways[gateway.SiteId] = gateway;
        return Task.FromResult(new GenericResult(true));
    }

    public async Task<HttpResponse> SendRequestAsync(HttpRequest request)
    {
        if (!_gateways.ContainsKey(request.SiteId))
        {
            return new HttpResponse
            {
                InitializationRequired = true,
                Content = $"No gateway is initialized for site {request.SiteId}"
            };
        }

        using var message = new HttpRequestMessage(request.HttpMethod, request.RequestUri);
        if (request.Content != null)
            message.Content = new StringContent(request.Content, Encoding.UTF8, "application/json");
        message.Headers.Add(StringConstants.HeaderSiteId, request.SiteId.ToString());

        try
        {
            using var response = await _httpClient.SendAsync(message).ConfigureAwait(false);
            return new HttpResponse
            {
                IsSuccessStatusCode = response.IsSuccessStatusCode,
                ReasonPhrase = response.ReasonPhrase,
                HttpStatusCode = (int)response.StatusCode,
                Content = await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            };
        }
        catch (Exception ex)
        {
            return new HttpResponse
            {
                ReasonPhrase = "Bad Gateway",
                HttpStatusCode = 502,
                Content = $"Unable to reach {request.RequestUri}: {ex.Message}"
            };
        }
    }
}
