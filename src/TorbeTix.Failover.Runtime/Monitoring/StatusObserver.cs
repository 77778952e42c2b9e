/*
 * Watches one host over two long-lived streams and keeps a single SystemStatus for it. One
 * background loop reads the health stream and the other reads the activity stream. Each loop
 * reconnects after a 30-second pause when connecting fails or the stream throws. Both loops write
 * into the same CurrentStatus object and raise StatusUpdated for every message they receive and on
 * every failure path, whether or not the value changed. A per-stream monitor cancels a stream that
 * has been silent for over a minute, which sends the loop down its reconnect path. The activity
 * loop also settles IsFailoverLicensed the first time it reaches the service, and Dispose stops
 * both loops.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Runtime.Services;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.Dispatcher.Contracts;
using TELTATRA.Status.Contracts;

namespace TorbeTix.Failover.Runtime.Monitoring
{
    /// <summary>
    /// Monitoring starts inside the constructor, so messages raised before a handler is attached to
    /// StatusUpdated are not replayed, though CurrentStatus still holds the latest values.
    /// </summary>
    public class StatusObserver : IStatusObserver, IDisposable
    {
        /// <summary>
        /// Checked at the top of each loop pass and after each stream message; once it is set, a
        /// loop ends at its next check.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Cancelled by Dispose; each stream's token is linked to it, so an idle stream ends too.
        /// </summary>
        private readonly CancellationTokenSource _disposedTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Pause in milliseconds (30 s) before retrying after a failed connection or an exception;
        /// a stream that ends without error reconnects at once.
        /// </summary>
        private const int ReconnectDelay = 30000;
        /// <summary>
        /// A stream counts as dead once more than this many milliseconds (60 s) pass without a
        /// message.
        /// </summary>
        private const int HealthCheckTimeout = 60000;
        /// <summary>
        /// How often, in milliseconds, the monitor compares the last message time with
        /// HealthCheckTimeout, so the effective timeout falls between about 60 and 70 seconds.
        /// </summary>
        private const int TimeoutCheckInterval = 10000;
        private readonly IExternalServiceFactory _externalServiceFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Both loops assign fields on this one instance, and StatusUpdated handlers receive this
        /// same instance rather than a copy.
        /// </summary>
        public SystemStatus CurrentStatus { get; private set; }

        /// <summary>
        /// Fires even when the value did not change; a handler can compare the change-time fields
        /// to spot real transitions.
        /// </summary>
        public event Action<SystemStatus> StatusUpdated;

        /// <summary>
        /// Completes once the activity service has been reached and asked for IsFailoverLicensed.
        /// Completes with false if the license check fails.
        /// </summary>
        public Task<bool> IsFailoverLicensed { get; private set; }

        public StatusObserver(IExternalServiceFactory externalServiceFactory, ILogger logger, string host, int port)
        {
            _externalServiceFactory = externalServiceFactory;
            _logger = logger;

            // Both statuses start as Unreachable, so nothing reads as healthy or active until a
            // stream has actually reported.
            CurrentStatus = new SystemStatus
            {
                Host = host,
                HealthStatus = HealthStatus.Unreachable,
                ActivityStatus = ActivityStatus.Unreachable,
                LastHealthStatusChangeTime = DateTime.Now,
                LastActivityStatusChangeTime = DateTime.Now
            };
            _logger.Log(LogType.INFO, 0, $"StatusObserver created for {host}:{port} with initial Unreachable state");

            // Only the activity loop receives this source, and it sets it at most once; if that
            // service is never reached, the task stays pending.
            var licensedTcs = new TaskCompletionSource<bool>();
            IsFailoverLicensed = licensedTcs.Task;

            // The loops are started without being awaited and keep running until Dispose sets
            // _disposed and cancels their streams. Their exceptions are handled inside the loops.
            Task.Run(async () => { await UpdateActivityStatus(host, port, licensedTcs); });
            Task.Run(async () => { await UpdateHealthStatus(host, port); });
        }

        /// <summary>
        /// Connects to the status service and passes each live OverallStatus through
        /// DetermineHealthStatus. On any failure it marks health Unreachable and starts over. When
        /// cancellation by the timeout monitor or by Dispose makes the stream throw, the catch path
        /// applies, including its 30-second pause.
        /// </summary>
        private async Task UpdateHealthStatus(string host, int port)
        {
            while (!_disposed)
            {
                try
                {
                    _logger.Log(LogType.INFO, 0, $"StatusObserver {host} - Attempting to connect to health status service");

                    // On failure, continue jumps straight back to the _disposed check after the
                    // pause.
                    var (success, statusService) = await _externalServiceFactory.TryCreateStatusService(host, port);
                    if (!success)
                    {
                        _logger.Log(LogType.ERROR, 0, $"Error when obtaining status service for {host}:{port}, retrying in {ReconnectDelay}ms");
                        UpdateStatus(HealthStatus.Unreachable);
                        await Task.Delay(ReconnectDelay);
                        continue;
                    }

                    _logger.Log(LogType.INFO, 0, $"StatusObserver {host} - Connected to health status service, monitoring live status");

                    // A fresh linked source per connection, so a timeout cancels only this stream
                    // while Dispose still cancels every stream; using disposes it when the pass
                    // ends.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposedTokenSource.Token);
                    // The lambda below captures this local, so every reassignment inside the loop
                    // is the value the monitor reads.
                    var lastStatusTime = DateTime.Now;
                    // The timeout monitor cancels cts, which ends the stream; the exception marks
                    // the system unreachable.
                    var timeoutTask = StartTimeoutMonitor(cts, () => lastStatusTime, host, "Health");

                    await foreach (var result in statusService.GetLiveStatus(cts.Token))
                    {
                        // Dispose also cancels the stream, so an idle stream ends as well.
                        if (_disposed)
                            return;

                        // A message already in hand when the monitor cancels is dropped, and
                        // health is set Unreachable instead.
                        if (cts.Token.IsCancellationRequested)
                        {
                            UpdateStatus(HealthStatus.Unreachable);
                            break;
                        }

                        // Any message, whatever its content, counts as a sign of life for the
                        // timeout monitor.
                        lastStatusTime = DateTime.Now;

                        var healthStatus = await DetermineHealthStatus(result.Result, statusService);
                        UpdateStatus(healthStatus);
                    }

                    // Reached when the stream completes without error; the loop then reconnects at
                    // once, without the ReconnectDelay pause.
                    _logger.Log(LogType.WARN, 0, $"StatusObserver {host} - Health status stream ended unexpectedly");
                    UpdateStatus(HealthStatus.Unreachable);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, 0, $"Error when updating health status for {host}:{port}");
                    _logger.Log(LogType.ERROR, 0, $"StatusObserver {host} - Health status exception: {ex.Message}");
                    UpdateStatus(HealthStatus.Unreachable);
                    await Task.Delay(ReconnectDelay);
                }
            }
        }

        /// <summary>
        /// Mirrors the health loop for the dispatcher's live stream, with two differences. The
        /// first successful connection also resolves the license check. Each message maps straight
        /// to Active when its Result is true and to Standby when it is false.
        /// </summary>
        private async Task UpdateActivityStatus(string host, int port, TaskCompletionSource<bool> licensedTcs)
        {
            while (!_disposed)
            {
                try
                {
                    _logger.Log(LogType.INFO, 0, $"StatusObserver {host} - Attempting to connect to activity status service");

                    var result = await _externalServiceFactory.TryCreateStandbyActivateObserverService(host, port);
                    if (!result.success)
                    {
                        _logger.Log(LogType.ERROR, 0, $"Error when obtaining dispatcher service for {host}:{port}, retrying in {ReconnectDelay}ms");
                        UpdateStatus(ActivityStatus.Unreachable);
                        await Task.Delay(ReconnectDelay);
                        continue;
                    }

                    // Only the first connection that gets this far runs the check; later
                    // reconnects skip it because the task is already complete. A thrown check
                    // settles the task as false rather than leaving it pending, and the loop still
                    // goes on to monitor activity.
                    if (!IsFailoverLicensed.IsCompleted)
                    {
                        try
                        {
                            var licenseResult = await result.dispatcherService.CheckFailoverLicense();
                            licensedTcs.SetResult(licenseResult.Result);
                        }
                        catch { licensedTcs.SetResult(false); }
                    }

                    _logger.Log(LogType.INFO, 0, $"StatusObserver {host} - Connected to activity status service, monitoring live status");

                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_disposedTokenSource.Token);
                    var lastStatusTime = DateTime.Now;
                    var timeoutTask = StartTimeoutMonitor(cts, () => lastStatusTime, host, "Activity");

                    await foreach (var liveStatus in result.dispatcherService.GetLiveStatus(cts.Token))
                    {
                        if (_disposed)
                            return;

                        if (cts.Token.IsCancellationRequested)
                        {
                            UpdateStatus(ActivityStatus.Unreachable);
                            break;
                        }

                        lastStatusTime = DateTime.Now;

                        if (liveStatus.Result)
                        {
                            UpdateStatus(ActivityStatus.Active);
                        }
                        else
                        {
                            UpdateStatus(ActivityStatus.Standby);
                        }
                    }

                    _logger.Log(LogType.WARN, 0, $"StatusObserver {host} - Activity status stream ended unexpectedly");
                    UpdateStatus(ActivityStatus.Unreachable);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, 0, $"Error when updating activity status for {host}:{port}");
                    UpdateStatus(ActivityStatus.Unreachable);
                    await Task.Delay(ReconnectDelay);
                }
            }
        }

        /// <summary>
        /// Always logs and raises StatusUpdated, but writes the field and
        /// LastHealthStatusChangeTime only when the value differs. The change time therefore marks
        /// the last transition, not the last message. Example: the calls Healthy, Healthy,
        /// Unhealthy set the time once, on the third call, while the event fires three times.
        /// </summary>
        private void UpdateStatus(HealthStatus healthStatus)
        {
            _logger.Log(LogType.INFO, 0, $"StatusObserver {CurrentStatus.Host} - Health status: {healthStatus}");

            if (CurrentStatus.HealthStatus == healthStatus)
            {
                StatusUpdated?.Invoke(CurrentStatus);
                return;
            }

            CurrentStatus.HealthStatus = healthStatus;
            CurrentStatus.LastHealthStatusChangeTime = DateTime.Now;
            _logger.Log(LogType.WARN, 0, $"StatusObserver {CurrentStatus.Host} - Health status changed to: {healthStatus}");
            StatusUpdated?.Invoke(CurrentStatus);
        }

        /// <summary>
        /// Same rules as the health overload, applied to ActivityStatus and
        /// LastActivityStatusChangeTime.
        /// </summary>
        private void UpdateStatus(ActivityStatus activityStatus)
        {
            _logger.Log(LogType.INFO, 0, $"StatusObserver {CurrentStatus.Host} - Activity status: {activityStatus}");

            if (CurrentStatus.ActivityStatus == activityStatus)
            {
                StatusUpdated?.Invoke(CurrentStatus);
                return;
            }

            CurrentStatus.ActivityStatus = activityStatus;
            CurrentStatus.LastActivityStatusChangeTime = DateTime.Now;
            _logger.Log(LogType.WARN, 0, $"StatusObserver {CurrentStatus.Host} - Activity status changed to: {activityStatus}");
            StatusUpdated?.Invoke(CurrentStatus);
        }

        /// <summary>
        /// Checks every TimeoutCheckInterval until cts is cancelled, reading the last message time
        /// through the delegate. Cancelling cts here ends the stream bound to the same token; a
        /// cancel coming from Dispose makes the Delay throw instead, which ends this task. Example:
        /// if messages stop right after connecting, the checks near 10 to 50 s see a gap under 60
        /// s, and the cancel comes at the check near 60 or 70 s, depending on small timing drift.
        /// </summary>
        private Task StartTimeoutMonitor(CancellationTokenSource cts, Func<DateTime> getLastStatusTime, string host, string statusType)
        {
            return Task.Run(async () =>
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    await Task.Delay(TimeoutCheckInterval, cts.Token);

                    var timeSinceLastStatus = DateTime.Now - getLastStatusTime();
                    if (timeSinceLastStatus > TimeSpan.FromMilliseconds(HealthCheckTimeout))
                    {
                        _logger.Log(LogType.WARN, 0, $"StatusObserver {host} - {statusType} status timeout detected, marking as unreachable");
                        cts.Cancel();
                        break;
                    }
                }
            }, cts.Token);
        }

        /// <summary>
        /// None maps to Unreachable, Healthy and Warning map to Healthy, and Error or any unlisted
        /// value triggers a fresh GetStatus call. From that call, only a Dispatcher module with a
        /// met failure condition, a missing Dispatcher module, or a failing call yields Unhealthy.
        /// </summary>
        private async Task<HealthStatus> DetermineHealthStatus(OverallStatus overallStatus, IStatusRuntime statusService)
        {
            switch (overallStatus)
            {
                case OverallStatus.None:
                    return HealthStatus.Unreachable;

                case OverallStatus.Healthy:
                    return HealthStatus.Healthy;

                case OverallStatus.Warning:
                    // Warning-level errors (yellow icon) should NOT trigger failover.
                    // Failover is only triggered when failure conditions are actually met,
                    // e.g. Dispatcher can't log on to the Partner.
                    return HealthStatus.Healthy;

                case OverallStatus.Error:
                default:
                    // Check if the Dispatcher module has actual FailureConditionMet
                    // This is the semantic distinction between "error with warning" vs "error with failure conditions met"
                    try
                    {
                        var modules = await statusService.GetStatus();
                        var dispatcherModule = modules.FirstOrDefault(m => m.ModuleType == "Dispatcher");

                        if (dispatcherModule == null)
                        {
                            _logger.Log(LogType.ERROR, 0, $"StatusObserver {CurrentStatus.Host} - Dispatcher module not found in status response");
                            return HealthStatus.Unhealthy; // Conservative: assume critical if we can't determine
                        }

                        // Null Statuses makes the ?. chain yield null, and null == true is false,
                        // so a module with no entries counts as healthy. Only an explicit true
                        // counts; null and false do not.
                        bool hasFailureConditionMet = dispatcherModule.Statuses?.Any(entry => entry.FailureConditionMet == true) == true;

                        if (hasFailureConditionMet)
                        {
                            _logger.Log(LogType.WARN, 0, $"StatusObserver {CurrentStatus.Host} - failure condition detected");
                            return HealthStatus.Unhealthy;
                        }
                        else
                        {
                            _logger.Log(LogType.INFO, 0, $"StatusObserver {CurrentStatus.Host} - Errors exist but no failure conditions met (e.g., subscription warning)");
                            return HealthStatus.Healthy;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex, 0, $"Error checking failure conditions for {CurrentStatus.Host}");
                        return HealthStatus.Unhealthy; // Conservative: assume critical on error
                    }
            }
        }

        /// <summary>
        /// Both steps are needed: the flag stops the loops at their next check, and the cancel ends
        /// streams blocked waiting for a message. A loop in its 30-second pause finishes that pause
        /// before it sees the flag, so it can still run briefly after Dispose returns.
        /// </summary>
        public void Dispose() { _disposed = true; _disposedTokenSource.Cancel(); }
    }

    /// <summary>
    /// Mutable per-host record. The enum properties are nullable, but the observer sets both in its
    /// constructor and only ever assigns concrete values afterwards.
    /// </summary>
    public class SystemStatus
    {
        public string Host { get; set; }
        public HealthStatus? HealthStatus { get; set; }
        public DateTime LastHealthStatusChangeTime { get; set; }
        public ActivityStatus? ActivityStatus { get; set; }
        public DateTime LastActivityStatusChangeTime { get; set; }
    }
}
