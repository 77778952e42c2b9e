/*
 * Drives each client-facing service of the failover runtime end to end. Each test reserves free
 * ports and starts fake status servers on them with a chosen overall status, activity and failure
 * condition. It then starts the runtime pointed at two of those ports and calls it through its
 * client. Stoppable is declared before the runtime with await using, so it is disposed after the
 * runtime and the servers outlive the runtime that watches them. Results are checked either from
 * the service replies or by waiting on the pushed state until a predicate holds.
 */
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TELTATRA.Status.Contracts;

namespace Failover.Tests;

/// <summary>
/// One test per job of the runtime, through its Program, against two WIN-911 stand-ins.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task TestConnectivity_ReportsEachSystem()
    {
        // Nothing is started on deadPort in this test, so it serves as the target that cannot be
        // reached.
        int primaryPort = Harness.FreePort(), secondaryPort = Harness.FreePort(), deadPort = Harness.FreePort();
        await using var _ = new Stoppable(await Harness.StartWin911(primaryPort, OverallStatus.Healthy), await Harness.StartWin911(secondaryPort, OverallStatus.Healthy));
        await using var runtime = await Harness.StartRuntime(primaryPort, secondaryPort);

        // The two error texts are joined as the assertion message, so a failure shows which side
        // complained.
        var both = await runtime.Client.TestService.TestConnectivityAsync(new TestConnectivityDto { PrimaryHost = "localhost", PrimaryPort = primaryPort, SecondaryHost = "localhost", SecondaryPort = secondaryPort });
        Assert.True(both.PrimarySuccess && both.SecondarySuccess && both.OverallSuccess, both.PrimaryError + both.SecondaryError);

        // Only the secondary moves to the dead port, so OverallSuccess must turn false when just
        // one side fails.
        var oneDown = await runtime.Client.TestService.TestConnectivityAsync(new TestConnectivityDto { PrimaryHost = "localhost", PrimaryPort = primaryPort, SecondaryHost = "localhost", SecondaryPort = deadPort });
        Assert.True(oneDown.PrimarySuccess);
        Assert.False(oneDown.SecondarySuccess);
        // The error names the exact host and port tried, for example localhost:{deadPort}.
        Assert.Equal($"Failed to connect to status service: localhost:{deadPort}", oneDown.SecondaryError);
        Assert.False(oneDown.OverallSuccess);
    }

    [Fact]
    public async Task Monitoring_StreamsHealthActivityAndLicence()
    {
        int primaryPort = Harness.FreePort(), secondaryPort = Harness.FreePort();
        var primary = await Harness.StartWin911(primaryPort, OverallStatus.Healthy, active: true);
        var secondary = await Harness.StartWin911(secondaryPort, OverallStatus.Error, failureConditionMet: true);
        await using var _ = new Stoppable(primary, secondary);
        await using var runtime = await Harness.StartRuntime(primaryPort, secondaryPort);

        // The primary is healthy and started active, so it should show Healthy and Active. The
        // secondary has Error plus the failure condition and was not started active, so it should
        // show Unhealthy and Standby.
        var state = await runtime.Client.WaitForState(s =>
            s.PrimarySystemStatus.HealthStatus == HealthStatus.Healthy && s.PrimarySystemStatus.ActivityStatus == ActivityStatus.Active &&
            s.SecondarySystemStatus.HealthStatus == HealthStatus.Unhealthy && s.SecondarySystemStatus.ActivityStatus == ActivityStatus.Standby);
        Assert.Equal("localhost", state.PrimarySystemStatus.Host);
        Assert.All(new[] { state.PrimarySystemStatus, state.SecondarySystemStatus }, s =>
        {
            // Both change times must fall within the last minute of local time. A time left at its
            // default value would fail this check.
            Assert.InRange(s.LastHealthStatusChangeTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.InRange(s.LastActivityStatusChangeTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        });

        // With these servers as started, neither system reports a licence. The other tests rely on
        // this refusal.
        var license = await runtime.Client.MonitoringService.GetLicenseStatusAsync();
        Assert.False(license.IsPrimaryLicensed);
        Assert.False(license.IsSecondaryLicensed);

        // Losing the secondary must turn both of its statuses to Unreachable while the primary
        // stays Healthy.
        await secondary.Stop();
        await runtime.Client.WaitForState(s =>
            s.SecondarySystemStatus.HealthStatus == HealthStatus.Unreachable && s.SecondarySystemStatus.ActivityStatus == ActivityStatus.Unreachable &&
            s.PrimarySystemStatus.HealthStatus == HealthStatus.Healthy);
    }

    [Fact]
    public async Task ManualControl_IsRefusedWithoutLicenceAndFailsForAnUnreachableTarget()
    {
        int primaryPort = Harness.FreePort(), deadPort = Harness.FreePort();
        // Only the primary server runs; the runtime's secondary points at the dead port.
        await using var _ = new Stoppable(await Harness.StartWin911(primaryPort, OverallStatus.Healthy, active: true));
        await using var runtime = await Harness.StartRuntime(primaryPort, deadPort);

        // Activating and deactivating the reachable but unlicensed primary are both refused with
        // the licence message.
        var activate = await runtime.Client.ControlService.ActivateSystemAsync(new ManualControlRequestDto { TargetSystem = SystemType.Primary });
        var deactivate = await runtime.Client.ControlService.DeactivateSystemAsync(new ManualControlRequestDto { TargetSystem = SystemType.Primary });
        Assert.All(new[] { activate, deactivate }, result =>
        {
            Assert.False(result.Succeeded);
            Assert.Contains("is not licensed for Failover", result.Error);
        });

        // For a target that cannot be reached, the reply names its dispatcher and address instead
        // of the licence.
        var unreachable = await runtime.Client.ControlService.ActivateSystemAsync(new ManualControlRequestDto { TargetSystem = SystemType.Secondary });
        Assert.False(unreachable.Succeeded);
        Assert.Equal($"Unable to reach the dispatcher of the Secondary system at localhost:{deadPort}", unreachable.Error);

        // The refused switch left the stand-in as it was.
        await runtime.Client.WaitForState(s => s.PrimarySystemStatus.ActivityStatus == ActivityStatus.Active);
    }

    [Fact]
    public async Task AutomaticFailover_TriesToActivateTheSecondaryAndEndsAtTheLicenceRefusal()
    {
        int primaryPort = Harness.FreePort(), secondaryPort = Harness.FreePort();
        var secondary = await Harness.StartWin911(secondaryPort, OverallStatus.Healthy);
        // The primary is failing and active and the secondary is healthy on standby, so automatic
        // failover should try to activate the secondary.
        await using var _ = new Stoppable(await Harness.StartWin911(primaryPort, OverallStatus.Error, failureConditionMet: true, active: true), secondary);
        await using var runtime = await Harness.StartRuntime(primaryPort, secondaryPort, automaticFailover: true);

        // The observers' own licence queries come first; every check after them is an attempt.
        await runtime.Client.MonitoringService.GetLicenseStatusAsync();
        // This is the baseline count of licence refusals seen by the secondary's server.
        var checks = secondary.RefusedLicenseChecks();
        // The predicate ignores the state and reads the server's counter. Two more refusals show
        // the runtime keeps retrying after the first refusal.
        await runtime.Client.WaitForState(s => secondary.RefusedLicenseChecks() >= checks + 2);

        // The refused activations leave the secondary on Standby, and the primary stays Unhealthy.
        var state = await runtime.Client.WaitForState(s => s.SecondarySystemStatus.ActivityStatus != ActivityStatus.Unreachable);
        Assert.Equal(ActivityStatus.Standby, state.SecondarySystemStatus.ActivityStatus);
        Assert.Equal(HealthStatus.Unhealthy, state.PrimarySystemStatus.HealthStatus);
    }

    [Fact]
    public async Task Configuration_IsSavedReadBackAndMonitoringMovesToTheNewHosts()
    {
        int primaryPort = Harness.FreePort(), secondaryPort = Harness.FreePort(), newPort = Harness.FreePort();
        await using var _ = new Stoppable(
            await Harness.StartWin911(primaryPort, OverallStatus.Healthy, active: true),
            await Harness.StartWin911(secondaryPort, OverallStatus.Healthy),
            await Harness.StartWin911(newPort, OverallStatus.Error, failureConditionMet: true, active: true, host: "127.0.0.1"));
        await using var runtime = await Harness.StartRuntime(primaryPort, secondaryPort);
        // The original secondary is seen first, so the later move to the new host is an observable
        // change.
        await runtime.Client.WaitForState(s => s.SecondarySystemStatus.ActivityStatus == ActivityStatus.Standby);

        // Every field gets a non-default value, so Assert.Equivalent catches any field dropped on
        // save or read.
        var configuration = new FailoverConfigurationDto
        {
            PrimarySystemHost = "localhost", PrimarySystemPort = primaryPort, SecondarySystemHost = "127.0.0.1", SecondarySystemPort = newPort,
            IsAutomaticFailoverEnabled = true, ActivateSecondaryMinutesThreshold = 3, DeactivateSecondaryMinutesThreshold = 7,
            IsSendMessageToCannedRoleEnabled = true, ActivationMessage = "Secondary is active", DeactivationMessage = "Secondary is on standby"
        };
        var saved = await runtime.Client.ConfigurationService.SaveConfigurationAsync(configuration);
        Assert.True(saved.Succeeded, saved.Error);

        Assert.Equivalent(configuration, await runtime.Client.ConfigurationService.GetConfigurationAsync());
        // The settings file on disk holds the new port in indented JSON form.
        Assert.Contains($"\"SecondarySystemPort\": {newPort}", File.ReadAllText(runtime.SettingsFile));

        var state = await runtime.Client.WaitForState(s =>
            s.SecondarySystemStatus.Host == "127.0.0.1" && s.SecondarySystemStatus.ActivityStatus == ActivityStatus.Active &&
            s.SecondarySystemStatus.HealthStatus == HealthStatus.Unhealthy);
        Assert.True(state.IsAutomaticFailoverEnabled);
    }
}
