/*
 * Checks the site's gRPC channel cache: the same host and port give one shared channel, another
 * port gives a new one, and a failing channel is rebuilt only once its first failure lies over
 * five minutes back. The rebuild test reaches the private fields _channels and _firstError by
 * reflection, so renaming or retyping them breaks it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using TELTATRA.BusinessCore.Helpers;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Grpc;
using Xunit;

namespace EdgeGateway.Tests;

public class ChannelTests
{
    [Fact]
    public async Task One_channel_per_host_is_reused()
    {
        await using var site = Test.SiteServices();
        var cache = site.GetRequiredService<IChannelCache>();

        var first = await cache.GetChannelAsync(new ChannelConfiguration("127.0.0.1", 50001));
        var second = await cache.GetChannelAsync(new ChannelConfiguration("127.0.0.1", 50001));
        var other = await cache.GetChannelAsync(new ChannelConfiguration("127.0.0.1", 50002));

        Assert.True(first.Succeeded, first.Error);
        Assert.Same(first.Result, second.Result);
        Assert.NotSame(first.Result, other.Result);
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(6, true)]
    public async Task A_channel_failing_for_over_five_minutes_is_rebuilt(int minutesFailing, bool rebuilt)
    {
        await using var site = Test.SiteServices();
        var cache = site.GetRequiredService<IChannelCache>();
        var configuration = new ChannelConfiguration("127.0.0.1", 50003);
        var recreated = new List<GrpcChannel>();
        var first = (await cache.GetChannelAsync(configuration)).Result;
        // Subscribed only after the first channel exists, so the list can hold nothing but
        // rebuilds.
        cache.ChannelRecreated += (_, e) => recreated.Add(e.Channel);

        // Records a failure for the host, which starts the failure run whose first-error time is
        // moved back next.
        cache.TrackChannelHealth(configuration.Host, false);
        // With 6 the first failure lies six minutes back, past the five-minute limit, so the next
        // request builds a new channel; with 1 it lies one minute back and the old channel comes
        // back.
        FirstError(cache, configuration.Host).TryUpdate(_ => DateTime.Now.AddMinutes(-minutesFailing));
        var next = (await cache.GetChannelAsync(configuration)).Result;

        Assert.Equal(rebuilt, !ReferenceEquals(first, next));
        // A rebuild must raise ChannelRecreated exactly once, carrying the channel just returned;
        // without a rebuild there is no event.
        Assert.Equal(rebuilt ? new[] { next } : [], recreated);
    }

    /// <summary>
    /// The time of the first failure in the current run, moved back so no test waits five minutes.
    /// </summary>
    private static IConcurrent<DateTime?> FirstError(IChannelCache cache, string host)
    {
        // The entry is looked up under the configuration's Host; either cast throws if the field's
        // type changes.
        var items = (ConcurrentDictionary<string, IChannelCacheItem>)typeof(ChannelCache)
            .GetField("_channels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cache)!;
        return (IConcurrent<DateTime?>)typeof(ChannelCacheItem)
            .GetField("_firstError", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(items[host])!;
    }
}
