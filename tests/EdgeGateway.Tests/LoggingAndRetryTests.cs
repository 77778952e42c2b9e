/*
 * Exercises ServiceLogger and ActionRetry, and checks that AddEdgeGateway wires a container whose
 * registrations all resolve. The logging tests point the static logger at a fresh file through
 * Test.LogToFile, write through the logger and read the file back. Each of them calls
 * Test.StopLogging in finally so the next test starts with logging off. The retry tests drive
 * ActionRetry with an action that records every call and decides when to succeed or cancel.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TELTATRA.BusinessCore.Enumerations;
using TorbeTix.EdgeGateway.Common.Communication;
using TorbeTix.EdgeGateway.Common.Contracts;
using TorbeTix.EdgeGateway.Common.Extensions;
using TorbeTix.EdgeGateway.Common.Helpers;
using TorbeTix.EdgeGateway.Common.Logger;
using Xunit;

namespace EdgeGateway.Tests;

public class LoggingAndRetryTests
{
    [Fact]
    public void The_logger_writes_to_its_sinks_filtered_and_redacted()
    {
        var log = Test.LogToFile("Warning, Error", "EventViewer, File");
        var logger = new ServiceLogger();
        try
        {
            logger.AddToRedactedList("s3cret");
            // Redaction ignores case and uses a fixed mask: the six-character "S3CRET" is expected
            // to become eight asterisks, giving "password is ********".
            logger.Log(LogType.Warning, "password is S3CRET");
            // Trace and Information fall outside the "Warning, Error" flags, so neither "entry
            // 7f3a" line may reach the file.
            logger.Log(LogType.Trace, "trace entry 7f3a");
            logger.Log(LogType.Information, "information entry 7f3a");
            logger.LogException(new InvalidOperationException("boom"));
            ((ILogger)logger).LogError("through Microsoft.Extensions.Logging");

            var text = File.ReadAllText(log);
            // EventViewer is among the sinks, yet the file must still receive the entries and must
            // also hold a PlatformNotSupportedException entry.
            Assert.Contains("PlatformNotSupportedException", text);
            Assert.Contains("***** WARNING *****", text);
            Assert.Contains("password is ********", text);
            Assert.DoesNotContain("s3cret", text, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("entry 7f3a", text);
            Assert.Contains("boom", text);
            Assert.Contains("through Microsoft.Extensions.Logging", text);
        }
        finally
        {
            // Removed in finally so the item cannot reach later tests if the redacted list
            // outlives this logger instance.
            logger.RemoveFromRedactedList("s3cret");
            Test.StopLogging();
        }
    }

    [Fact]
    public async Task No_message_is_lost_while_another_thread_changes_the_redacted_items()
    {
        var log = Test.LogToFile("Warning", "File");
        var logger = new ServiceLogger();
        try
        {
            using var stop = new CancellationTokenSource();
            var churn = Task.Run(() =>
            {
                // Adds item i and removes item i-1. The first pass removes "item -1", which was
                // never added, so removing an absent item must be harmless.
                for (var i = 0; !stop.IsCancellationRequested; i++)
                {
                    logger.AddToRedactedList($"item {i}");
                    logger.RemoveFromRedactedList($"item {i - 1}");
                }
            });

            for (var i = 0; i < 2000; i++)
                logger.Log(LogType.Warning, $"entry {i};");
            // The churn task is stopped and awaited before counting, so it no longer runs and any
            // exception it threw surfaces here.
            stop.Cancel();
            await churn;

            // The trailing semicolon makes each match one whole entry. All 2000 must be present,
            // so none may be dropped while the list was changing.
            Assert.Equal(2000, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(log), @"entry \d+;").Count);
        }
        finally
        {
            Test.StopLogging();
        }
    }

    [Fact]
    public async Task ActionRetry_retries_with_each_delay_until_the_action_succeeds()
    {
        var log = Test.LogToFile();
        try
        {
            var calls = new List<(DateTime At, bool Logged)>();
            // The action fails on calls one and two and succeeds on the third, so each configured
            // delay is used once and each logs its message.
            var retry = new ActionRetry(logged => { calls.Add((DateTime.UtcNow, logged)); return Task.FromResult(calls.Count == 3); },
                [new RetryConfiguration(TimeSpan.FromMilliseconds(100), "first failed"), new RetryConfiguration(TimeSpan.FromMilliseconds(300), "second failed")]);

            await retry.Start().WaitAsync(Test.Timeout);

            Assert.Equal(3, calls.Count);
            // The gap before the third call follows the second configuration's 300 ms; the 290 ms
            // bound leaves 10 ms for timer granularity.
            Assert.True(calls[2].At - calls[1].At >= TimeSpan.FromMilliseconds(290));
            Assert.False(retry.IsActive);
            var text = File.ReadAllText(log);
            Assert.Contains("first failed", text);
            Assert.Contains("second failed", text);
        }
        finally
        {
            Test.StopLogging();
        }
    }

    [Fact]
    public async Task ActionRetry_logs_only_within_the_configured_attempts_and_stops_on_cancel()
    {
        var logged = new List<bool>();
        // Declared before it is assigned so the action can reach the instance and cancel it from
        // inside a call.
        ActionRetry retry = null!;
        retry = new ActionRetry(isLogged =>
        {
            logged.Add(isLogged);
            if (logged.Count == 5)
                retry.Cancel();
            return false;
        }, [new RetryConfiguration(TimeSpan.Zero, "failed")]);

        await retry.Start().WaitAsync(Test.Timeout);

        // With one configuration, only the first two calls are flagged as logged. Later attempts
        // go on with the flag false until Cancel, made at call five, ends the loop.
        Assert.Equal(new[] { true, true, false, false, false }, logged);
        Assert.False(retry.IsActive);
    }

    [Fact]
    public async Task AddEdgeGateway_resolves_every_service_it_registers()
    {
        var services = new ServiceCollection();
        services.AddSingleton(Test.Settings(Test.CertificateSettings()));
        services.AddSingleton<IConnectionsProvider>(new Connections());
        services.AddEdgeGateway();
        // ValidateOnBuild fails the build if any registration cannot be constructed, and
        // ValidateScopes rejects scoped services taken from the root provider.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        // Each registered service type, including the settings and connections supplied above,
        // must resolve to at least one instance.
        Assert.All(services, descriptor => Assert.NotEmpty(provider.GetServices(descriptor.ServiceType)));
        Assert.IsType<HttpCallProxy>(provider.GetRequiredService<IHttpCallProxy>());
        Assert.IsType<QueueManager>(provider.GetRequiredService<IQueueManager>());
        // One logger instance must stand behind IServiceLogger and both ILogger interfaces.
        Assert.Same(provider.GetRequiredService<IServiceLogger>(), provider.GetRequiredService<ILogger>());
        Assert.Same(provider.GetRequiredService<IServiceLogger>(), provider.GetRequiredService<TELTATRA.BusinessCore.Interfaces.ILogger>());
    }
}
