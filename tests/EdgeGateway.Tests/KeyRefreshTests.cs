/*
 * Checks how the site's queue renews its runtime key. When the key is past the refresh period,
 * StartAsync asks the cloud for a new one, sends each connection a key update notice under that
 * key and uses it for later messages. When renewal fails the failure is logged and the old key
 * stays; when the renewal call throws, it is logged and tried again one period later. The tests
 * that read the log send logging to a file and stop it in finally so later tests do not write into
 * it.
 */
using Microsoft.Extensions.DependencyInjection;
using TorbeTix.Cloud.Common.Broadcast;
using TorbeTix.Cloud.ServiceBus.Server.Dto;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Logger;
using Xunit;

namespace EdgeGateway.Tests;

public class KeyRefreshTests
{
    [Fact]
    public async Task An_old_key_is_renewed_through_the_cloud_and_every_connection_is_told()
    {
        await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
        // Two connections, so two notices are expected, one per address.
        var connections = new Connections { Emails = { "a@example.com", "b@example.com" } };
        await using var site = Test.SiteServices(connections);
        var gateway = Test.Gateway(hub);
        await site.GetRequiredService<IHttpCallProxy>().SetGatewayAsync(gateway).WaitAsync(Test.Timeout);
        var queue = site.GetRequiredService<IQueueManager>();

        // The key is 91 days old, which the test treats as past the refresh period of the default
        // settings, so starting the queue triggers a renewal.
        await queue.StartAsync(gateway, Test.QueueInfo(DateTime.Now.AddDays(-91))).AsTask().WaitAsync(Test.Timeout);
        var newKey = hub.IssuedKeys[gateway.SiteId].Key;
        // Waits until two messages have been sent for the site, the two notices, as they are sent
        // in the background.
        var notices = await Test.EventuallyAsync(() =>
        {
            var sent = hub.ServiceBus.GetSent(gateway.SiteId);
            return sent.Count == 2 ? sent : null;
        });
        await queue.SendMessageAsync(new Message<Greeting>("c@example.com", new Greeting { Text = "after" })).AsTask().WaitAsync(Test.Timeout);

        // Every notice is read with the new key.
        var read = notices.Select(m => Test.FromQueueMessage<QueueKeyUpdateNotification>(site, newKey, m)).ToList();
        // Sorted because the notices may be sent in either order.
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, read.Select(m => m.RecipientEmail).Order());
        Assert.All(read, m => Assert.Equal(newKey, m.Data.Key));
        // Index 2 is the message sent after both notices, and it must also be readable with the
        // new key.
        Assert.Equal("after", Test.FromQueueMessage<Greeting>(site, newKey, hub.ServiceBus.GetSent(gateway.SiteId)[2]).Data.Text);
        await queue.StopAsync().WaitAsync(Test.Timeout);
    }

    [Fact]
    public async Task A_failed_renewal_is_logged_and_the_old_key_stays()
    {
        var log = Test.LogToFile();
        try
        {
            await using var hub = await Test.StartHubAsync(Test.FreePort(), Test.FreePort());
            // A refresh period of 1 day against a key 2 days old makes renewal due at start.
            await using var site = Test.SiteServices(settings: new() { ["RuntimeKeyRefreshInDays"] = "1" });
            var gateway = Test.Gateway(hub, hub.CloudUrl + "/nowhere");
            await site.GetRequiredService<IHttpCallProxy>().SetGatewayAsync(gateway).WaitAsync(Test.Timeout);
            var queue = site.GetRequiredService<IQueueManager>();
            var queueInfo = Test.QueueInfo(DateTime.Now.AddDays(-2));

            await queue.StartAsync(gateway, queueInfo).AsTask().WaitAsync(Test.Timeout);
            await queue.SendMessageAsync(new Message<Greeting>("c@example.com", new Greeting { Text = "old key" })).AsTask().WaitAsync(Test.Timeout);

            // No key was issued, and the message below must still read with the original key.
            Assert.Empty(hub.IssuedKeys);
            Assert.Equal("old key", Test.FromQueueMessage<Greeting>(site, queueInfo.Key, Assert.Single(hub.ServiceBus.GetSent(gateway.SiteId))).Data.Text);
            Assert.Contains("Failed to refresh Runtime master key", File.ReadAllText(log));
            await queue.StopAsync().WaitAsync(Test.Timeout);
        }
        finally
        {
            Test.StopLogging();
        }
    }

    [Fact]
    public async Task A_renewal_that_throws_is_logged_and_tried_again_a_period_later()
    {
        var log = Test.LogToFile();
        try
        {
            // 0.00001 days is 0.864 seconds, short enough for a retry to come within the test's
            // wait.
            using var refresh = new KeyRefresh(Test.Settings(new() { ["RuntimeKeyRefreshInDays"] = "0.00001" }), new ServiceLogger());
            var calls = 0;

            // The renewal callback throws on every call and counts how often it ran.
            await refresh.StartAsync(Test.QueueInfo(DateTime.Now.AddDays(-1)), () =>
            {
                Interlocked.Increment(ref calls);
                throw new HttpRequestException("network down");
            }).AsTask().WaitAsync(Test.Timeout);

            // A second call shows the throw was caught and the renewal scheduled again rather than
            // dropped.
            await Test.EventuallyAsync(() => Volatile.Read(ref calls) >= 2 ? "again" : null);
            // The log line holds the fixed message, a newline, then the exception's message.
            Assert.Contains("Failed to refresh Runtime master key.\nnetwork down", File.ReadAllText(log));
        }
        finally
        {
            Test.StopLogging();
        }
    }
}
