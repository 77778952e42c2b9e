/*
 * Checks the rules behind the jobs by building the runtime's classes directly. A StatusObserver on
 * one port covers health mapping and silence, and the runtime's client covers automatic-failover
 * thresholds. ExternalServiceFactory covers module lookups, and FailoverSettingsModel with
 * FailoverConfigurationService covers the settings file. ServiceFactory and WaitFor are helpers
 * shared by several tests.
 */
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Runtime.Monitoring;
using TorbeTix.Failover.Runtime.Services;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Security;
using TELTATRA.Extensions;
using TELTATRA.Status.Contracts;

namespace Failover.Tests;

/// <summary>
/// The rules the jobs rest on, through the runtime's own classes.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Builds a new factory on each call. One Harness.Settings instance is shared by the factory
    /// and its CertificateManager, and the last argument is null.
    /// </summary>
    private static ExternalServiceFactory ServiceFactory()
    {
        var settings = Harness.Settings();
        return new ExternalServiceFactory(Harness.Logger(), settings, new CertificateManager(settings), new AsyncLockFactory(), null);
    }

    /// <summary>
    /// Polls every 100 ms for up to seconds × 10 checks, for example 150 checks, about 15 s, at the
    /// default. It returns the last read even when match never held, so the caller's assertion
    /// shows the actual value.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T> read, Func<T, bool> match, int seconds = 15)
    {
        for (var i = 0; i < seconds * 10 && !match(read()); i++)
            await Task.Delay(100);
        return read();
    }

    /// <summary>
    /// Only Error together with the failure condition gives Unhealthy. Warning with the condition,
    /// or Error without it, still counts as Healthy.
    /// </summary>
    [Theory]
    [InlineData(OverallStatus.Warning, true, HealthStatus.Healthy)]
    [InlineData(OverallStatus.Error, false, HealthStatus.Healthy)]
    [InlineData(OverallStatus.Error, true, HealthStatus.Unhealthy)]
    public async Task Health_FollowsOverallStatusAndTheDispatcherFailureCondition(OverallStatus status, bool failureConditionMet, HealthStatus expected)
    {
        var port = Harness.FreePort();
        await using var _ = new Stoppable(await Harness.StartWin911(port, status, failureConditionMet));
        using var observer = new StatusObserver(ServiceFactory(), Harness.Logger(), "localhost", port);

        // Unreachable is the value before the first update, so the wait stops at the first real
        // reading.
        var health = await WaitFor(() => observer.CurrentStatus.HealthStatus, h => h != HealthStatus.Unreachable);
        Assert.Equal(expected, health);
    }

    [Fact]
    public async Task Status_OfAFeedThatFallsSilentBecomesUnreachable()
    {
        var port = Harness.FreePort();
        // With a one-hour interval the server sends its first update and then stays silent.
        await using var _ = new Stoppable(await Harness.StartWin911(port, OverallStatus.Healthy, active: true, intervalSeconds: 3600));
        using var observer = new StatusObserver(ServiceFactory(), Harness.Logger(), "localhost", port);
        await WaitFor(() => (observer.CurrentStatus.HealthStatus, observer.CurrentStatus.ActivityStatus), s => s == (HealthStatus.Healthy, ActivityStatus.Active));

        // The streams stay open but send nothing more: 60 to 70 s later the silence monitor ends them.
        var status = await WaitFor(() => (observer.CurrentStatus.HealthStatus, observer.CurrentStatus.ActivityStatus),
            s => s == (HealthStatus.Unreachable, ActivityStatus.Unreachable), seconds: 90);
        Assert.Equal((HealthStatus.Unreachable, ActivityStatus.Unreachable), status);
    }

    [Fact]
    public async Task AutomaticFailover_MakesNoAttemptWhileOffOrBeforeTheThreshold()
    {
        int primaryPort = Harness.FreePort(), secondaryPort = Harness.FreePort();
        var secondary = await Harness.StartWin911(secondaryPort, OverallStatus.Healthy);
        await using var _ = new Stoppable(await Harness.StartWin911(primaryPort, OverallStatus.Error, failureConditionMet: true), secondary);
        await using var runtime = await Harness.StartRuntime(primaryPort, secondaryPort);

        // Off, with the activate threshold 0; then on, with a threshold the primary has not reached.
        await AssertNoAttempt(automaticFailover: false);
        // The threshold of 5 minutes is far longer than the primary has been unhealthy when this
        // test runs.
        var saved = await runtime.Client.ConfigurationService.SaveConfigurationAsync(new FailoverConfigurationDto
        {
            PrimarySystemHost = "localhost", PrimarySystemPort = primaryPort, SecondarySystemHost = "localhost", SecondarySystemPort = secondaryPort,
            IsAutomaticFailoverEnabled = true, ActivateSecondaryMinutesThreshold = 5
        });
        Assert.True(saved.Succeeded, saved.Error);
        await AssertNoAttempt(automaticFailover: true);

        // Takes a refusal baseline after the client's own licence query, watches 13 matching
        // updates, and requires that no refusal was added.
        async Task AssertNoAttempt(bool automaticFailover)
        {
            await runtime.Client.MonitoringService.GetLicenseStatusAsync();
            var checks = secondary.RefusedLicenseChecks();
            var updates = 0;
            // Because of && short-circuiting, updates only counts states that already match. At
            // least 13 matching updates must pass before the wait ends.
            await runtime.Client.WaitForState(s => s.IsAutomaticFailoverEnabled == automaticFailover &&
                s.PrimarySystemStatus.HealthStatus == HealthStatus.Unhealthy && s.SecondarySystemStatus.ActivityStatus == ActivityStatus.Standby && ++updates > 12);
            Assert.Equal(checks, secondary.RefusedLicenseChecks());
        }
    }

    [Theory]
    [InlineData("Dispatcher")]
    [InlineData("Status")]
    public async Task ModuleLookup_NamesTheModuleItFailedToFind(string module)
    {
        var port = Harness.FreePort();
        var factory = ServiceFactory();

        // Nothing listens on this port, so either lookup fails.
        var result = module == "Status" ? await factory.GetStatusModuleInformation("localhost", port) : await factory.GetDispatcherModuleInformation("localhost", port);

        Assert.False(result.Succeeded);
        // StartsWith lets further detail follow the prefix that names the module and address.
        Assert.StartsWith($"Unable to get {module} module information from 'localhost:{port}'", result.Error);
    }

    [Fact]
    public void Settings_SurviveARoundTripThroughTheFile()
    {
        var path = Harness.TempFile();
        var model = new FailoverSettingsModel(path);
        Assert.True(model.IsEmpty);
        IFailoverSettings updated = null;
        // The handler records what the model passes when a save completes.
        model.OnUpdate += settings => updated = settings;

        var saved = new FailoverSettings
        {
            PrimarySystemHost = "alpha", PrimarySystemPort = 1001, SecondarySystemHost = "beta", SecondarySystemPort = 1002,
            IsAutomaticFailoverEnabled = true, ActivateSecondaryMinutesThreshold = 4, DeactivateSecondaryMinutesThreshold = 9,
            IsSendMessageToCannedRoleEnabled = true, ActivationMessage = "up", DeactivationMessage = "down"
        };
        model.Save(saved);

        // The update event passes the model itself, not the settings object given to Save.
        Assert.Same(model, updated);
        Assert.False(model.IsEmpty);
        var reread = new FailoverSettings();
        // A second model on the same path reads the file back, so this compares what was written,
        // not what was held in memory.
        reread.CopyFieldsFrom(new FailoverSettingsModel(path));
        Assert.Equivalent(saved, reread);
    }

    [Fact]
    public async Task Configuration_SaveThatCannotBeWrittenIsAFailedResult()
    {
        // The path runs through a "missing" folder under the temporary file path, which nothing
        // creates, so the write cannot succeed.
        var model = new FailoverSettingsModel(Path.Combine(Harness.TempFile(), "missing", "settings.json"));
        var service = new FailoverConfigurationService(model, Harness.Logger());

        var result = await service.SaveConfigurationAsync(new FailoverConfigurationDto { PrimarySystemHost = "alpha", PrimarySystemPort = 1 });

        Assert.False(result.Succeeded);
        Assert.StartsWith("Unable to save the failover configuration", result.Error);
        // After the failed write the model still reports no settings.
        Assert.True(model.IsEmpty);
    }
}
