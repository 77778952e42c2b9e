using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto.HttpService;
using Xunit;

namespace EdgeGateway.Tests;

public class HttpCallProxyTests
{
    [Theory]
    [InlineData("GET", null)]
    [InlineData("POST", "{\"a\":1}")]
    [InlineData("PUT", "{\"b\":2}")]
    [InlineData("DELETE", null)]
    public async Task Calls_reach_the_cloud_through_the_gateway_host(string method, string? body)
    {
        // The echo server's reply content holds the method, path, body and site id it received,
        // which EchoServer.Read gives back as a dictionary.
        using var echo = new EchoServer();
        await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
        await using var site = Test.SiteServices();
        var proxy = site.GetRequiredService<IHttpCallProxy>();
        // The gateway names the hub as edge gateway and the echo server's address as the cloud
        // URL.
        var gateway = Test.Gateway(hub, echo.Url);

        Assert.True((await proxy.SetGatewayAsync(gateway).WaitAsync(Test.Timeout)).Succeeded);
        // GET passes a leading slash and the others do not, yet every case expects
        // "/api/things?x=1" to arrive, so the proxy must accept both forms.
        var response = await (method switch
        {
            "GET" => proxy.GetAsync("/api/things?x=1"),
            "POST" => proxy.PostAsync("api/things?x=1", body!),
            "PUT" => proxy.PutAsync("api/things?x=1", body!),
            _ => proxy.DeleteAsync("api/things?x=1")
        }).WaitAsync(Test.Timeout);

        Assert.True(response.IsSuccessStatusCode);
        // Expects 201 rather than any success code, so the status must come through unchanged.
        Assert.Equal(201, response.HttpStatusCode);
        var received = EchoServer.Read(response.Content);
        Assert.Equal(method, received["method"]);
        Assert.Equal("/api/things?x=1", received["path"]);
        // GET and DELETE send no body, so the echo server must see an empty one.
        Assert.Equal(body ?? "", received["body"]);
        // The site id of the gateway must travel with the call to the cloud.
        Assert.Equal(gateway.SiteId.ToString(), received["siteId"]);
    }

    [Fact]
    public async Task A_gateway_passed_per_call_works_without_SetGatewayAsync_on_that_proxy()
    {
        using var echo = new EchoServer();
        await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
        var gateway = Test.Gateway(hub, echo.Url);
        // A second site provider registers the gateway with the host first, so the host already
        // knows the site when the per-call gateway is used.
        await using var other = Test.SiteServices();
        await other.GetRequiredService<IHttpCallProxy>().SetGatewayAsync(gateway).WaitAsync(Test.Timeout);
        await using var site = Test.SiteServices();

        var response = await site.GetRequiredService<IHttpCallProxy>().GetAsync("api/x", gateway).WaitAsync(Test.Timeout);

        Assert.Equal("GET", EchoServer.Read(response.Content)["method"]);
    }

    [Fact]
    public async Task Before_a_gateway_is_set_the_proxy_is_not_started()
    {
        await using var site = Test.SiteServices();

        var response = await site.GetRequiredService<IHttpCallProxy>().GetAsync("api/x").WaitAsync(Test.Timeout);

        Assert.False(response.IsSuccessStatusCode);
        // The exact text is checked, so a proxy without a gateway must answer with this message
        // instead of throwing.
        Assert.Equal("HttpCallProxy is not started", response.Content);
    }

    [Fact]
    public async Task A_host_that_forgot_the_site_is_initialized_again_and_the_call_retried()
    {
        using var echo = new EchoServer();
        // Both ports are kept so the restarted host listens where the first one did.
        int hubPort = Test.FreePort(), cloudPort = Test.FreePort();
        var hub = await Test.StartHubAsync(hubPort, cloudPort);
        await using var site = Test.SiteServices();
        var proxy = site.GetRequiredService<IHttpCallProxy>();
        await proxy.SetGatewayAsync(Test.Gateway(hub, echo.Url)).WaitAsync(Test.Timeout);
        // The cache hands out one channel per host and port, so this is the channel the proxy
        // uses.
        var channel = (await site.GetRequiredService<IChannelCache>().GetChannelAsync(new("127.0.0.1", hubPort))).Result;

        // Disposed by hand rather than with await using, because the host must stop mid-test.
        await hub.DisposeAsync();
        // Until the site has seen the stopped host close its connection, a call would go out on it.
        await channel.WaitForStateChangedAsync(ConnectivityState.Ready).WaitAsync(Test.Timeout);
        // The restarted host has no record of the site, so the first call comes back asking for
        // initialization; the proxy must initialize and retry, leaving InitializationRequired
        // false on the final response.
        await using var restarted = await Test.StartHubAsync(hubPort, cloudPort);
        var response = await proxy.PostAsync("api/x", "{}").WaitAsync(Test.Timeout);

        Assert.True(response.IsSuccessStatusCode);
        Assert.False(response.InitializationRequired);
        Assert.Equal("POST", EchoServer.Read(response.Content)["method"]);
    }

    [Fact]
    public async Task A_host_that_is_down_gives_a_failed_result_not_an_exception()
    {
        await using var site = Test.SiteServices();
        var proxy = site.GetRequiredService<IHttpCallProxy>();
        // Nothing listens on the free port, and the cloud URL points at port 1.
        var gateway = new TorbeTix.EdgeGateway.Common.Dto.Gateway
        {
            SiteId = Guid.NewGuid(), EdgeGatewayHost = "127.0.0.1", EdgeGatewayPort = Test.FreePort(), CloudUrl = "http://127.0.0.1:1"
        };

        var set = await proxy.SetGatewayAsync(gateway).WaitAsync(Test.Timeout);
        HttpResponse response = await proxy.GetAsync("api/x").WaitAsync(Test.Timeout);

        Assert.False(set.Succeeded);
        Assert.False(response.IsSuccessStatusCode);
        // Only the start of the message is fixed; the rest may carry the error's details.
        Assert.StartsWith("Unable to communicate.", response.Content);
    }
}
