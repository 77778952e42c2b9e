/*
 * Runs a site's IQueueManager, resolved from Test.SiteServices, against an in-process
 * EdgeGatewayHost started on two free ports. The main test starts the queue with one request
 * handler and one message handler, then checks each direction through the hub's in-memory Service
 * Bus. Outgoing messages must be readable only with the queue key, incoming messages must reach
 * the message handler, and requests must be answered with a reply carrying the same correlation
 * id. The other tests cover sending before start and retrying a failed start.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Dto.QueueService;
using TorbeTix.EdgeGateway.Interfaces;
using Xunit;

namespace EdgeGateway.Tests;

public class QueueManagerTests
{
    [Fact]
    public async Task A_site_queue_sends_and_receives_through_the_gateway_host()
    {
        await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
        await using var site = Test.SiteServices();
        var queue = site.GetRequiredService<IQueueManager>();
        var gateway = Test.Gateway(hub);
        var queueInfo = Test.QueueInfo(DateTime.Now);
        var received = new TaskCompletionSource<Message<Greeting>>();
        var connected = new TaskCompletionSource();
        // Subscribed before StartAsync so the Connected event cannot be missed.
        queue.Connected += (_, _) => connected.TrySetResult();

        await queue.StartAsync(gateway, queueInfo,
            requests => { requests.AddHandler<string[], Greeting>(m => ValueTask.FromResult(new Greeting { Text = string.Join(",", m.Data) })); return default; },
            messages => { messages.AddHandler<Greeting>(m => { received.TrySetResult(m); return default; }); return default; })
            .AsTask().WaitAsync(Test.Timeout);
        await connected.Task.WaitAsync(Test.Timeout);

        var sent = await queue.SendMessageAsync(new Message<Greeting>("user@example.com", new Greeting { Text = "hello" })).AsTask().WaitAsync(Test.Timeout);
        Assert.True(sent.Succeeded, sent.Error);
        var onBus = Assert.Single(hub.ServiceBus.GetSent(gateway.SiteId));
        // Reading the bus message with any key other than the queue key must fail the
        // authentication tag check, which binds the payload to that key.
        Assert.Throws<AuthenticationTagMismatchException>(() => Test.FromQueueMessage<Greeting>(site, Convert.ToBase64String(new byte[32]), onBus));
        var read = Test.FromQueueMessage<Greeting>(site, queueInfo.Key, onBus);
        Assert.Equal(("user@example.com", "hello"), (read.RecipientEmail, read.Data.Text));

        // Cloud-side messages are built with the same converter and queue key, then put on the bus
        // for the site.
        await hub.ServiceBus.PutAsync(gateway.SiteId, Test.ToQueueMessage(site, queueInfo.Key, new Message<Greeting>("site", new Greeting { Text = "from cloud" })));
        Assert.Equal("from cloud", (await received.Task.WaitAsync(Test.Timeout)).Data.Text);

        await hub.ServiceBus.PutAsync(gateway.SiteId, Test.ToQueueMessage(site, queueInfo.Key, new Message<string[]>("site", ["a", "b"]) { SenderEmail = "asker@example.com", CorrelationId = "q-1" }));
        // The reply is sent asynchronously, so the bus is polled until a message with correlation
        // id q-1 appears.
        var reply = await Test.EventuallyAsync(() => hub.ServiceBus.GetSent(gateway.SiteId).FirstOrDefault(m => m.CorrelationId == "q-1"));
        var answer = Test.FromQueueMessage<Greeting>(site, queueInfo.Key, reply);
        // The reply is addressed to the request's sender.
        Assert.Equal(("asker@example.com", "a,b"), (answer.RecipientEmail, answer.Data.Text));

        await queue.StopAsync().WaitAsync(Test.Timeout);
        // After StopAsync the hub no longer knows the site, and sending from the stopped queue
        // fails.
        var ping = await hub.Services.GetRequiredService<IQueueGatewayManager>().PingAsync(gateway.SiteId);
        Assert.Equal(PingResponseType.NotFound, ping.ResponseType);
        Assert.False((await queue.SendMessageAsync(new Message<Greeting>("x", new Greeting()))).Succeeded);
    }

    [Fact]
    public async Task Sending_before_start_fails()
    {
        await using var site = Test.SiteServices();

        var result = await site.GetRequiredService<IQueueManager>().SendMessageAsync(new Message<Greeting>("x", new Greeting()));

        Assert.False(result.Succeeded);
        Assert.Equal("Queue Server not started yet", result.Error);
    }

    [Fact]
    public async Task A_failed_start_can_be_retried()
    {
        await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
        await using var site = Test.SiteServices();
        var queue = site.GetRequiredService<IQueueManager>();
        var queueInfo = Test.QueueInfo(DateTime.Now);

        // Nothing listens on a fresh free port, so this start throws and must leave the queue not
        // started.
        await Assert.ThrowsAnyAsync<Exception>(() => queue.StartAsync(Test.Gateway(hub, hubPort: Test.FreePort()), queueInfo).AsTask().WaitAsync(Test.Timeout));
        Assert.False(queue.IsStarted);

        await queue.StartAsync(Test.Gateway(hub), queueInfo).AsTask().WaitAsync(Test.Timeout);
        Assert.True(queue.IsStarted);
        await queue.StopAsync().WaitAsync(Test.Timeout);
    }
}
