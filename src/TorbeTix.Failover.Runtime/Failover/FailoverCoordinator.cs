/*
 * Automates failover between a primary and a secondary system, driven entirely by events rather
 * than by ExecuteAsync. Each non-empty settings update from the settings model replaces the status
 * observers for both hosts and both activity controllers, and starts a fresh license check. Each
 * primary status update runs inside an async lock, is forwarded to StatusUpdated, and may activate
 * the secondary once the primary has been non-healthy longer than one threshold, or deactivate it
 * once the primary has been healthy longer than another. After a successful command, a pending
 * status with a 59-second window blocks repeat commands until the secondary reports the expected
 * status or the window ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Runtime.Activity;
using TorbeTix.Failover.Runtime.Monitoring;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Interfaces;

namespace TorbeTix.Failover.Runtime.Failover
{
    public class FailoverCoordinator : Microsoft.Extensions.Hosting.BackgroundService,
        IFailoverLicenseStatusProvider
    {
        private readonly IStatusObserverFactory _statusObserverFactory;
        private readonly IActivityControllerFactory _activityControllerFactory;
        private readonly IFailoverSettingsModel _failoverSettingsModel;
        private readonly ILogger _logger;
        private IStatusObserver _primaryStatusObserver;
        private IActivityController _primaryActivityController;
        private IStatusObserver _secondaryStatusObserver;
        private IActivityController _secondaryActivityController;
        /// <summary>
        /// Starts at the enum default with an end time of DateTime.MinValue, so nothing counts as
        /// pending before the first successful command.
        /// </summary>
        private ActivityStatus _pendingStatusUpdate;
        private DateTime _pendingStatusUpdateEndTime;

        /// <summary>
        /// Wraps the whole primary-update decision, so the status check, the controller call and
        /// the pending-state write for one update run inside this lock.
        /// </summary>
        private TELTATRA.Extensions.IAsyncLock _primaryStatusLock;

        /// <summary>
        /// Raised with each status update of either system; the monitoring stream reports it.
        /// </summary>
        public event Action<SystemStatus> StatusUpdated;

        /// <summary>
        /// Null until the first non-empty settings update creates the observers.
        /// </summary>
        public SystemStatus PrimaryStatus => _primaryStatusObserver?.CurrentStatus;
        public SystemStatus SecondaryStatus => _secondaryStatusObserver?.CurrentStatus;

        /// <summary>
        /// Null until the first non-empty settings update, then replaced by a new task on each
        /// later update.
        /// </summary>
        public Task<(bool, bool)> LatestLicenseStatus { get; private set; }

        public FailoverCoordinator(
            IStatusObserverFactory statusObserverFactory,
            TELTATRA.Extensions.IAsyncLockFactory asyncLockFactory,
            IActivityControllerFactory activityControllerFactory,
            IFailoverSettingsModel failoverSettingsModel,
            ILogger logger)
        {
            _statusObserverFactory = statusObserverFactory;
            _activityControllerFactory = activityControllerFactory;
            _failoverSettingsModel = failoverSettingsModel;
            _logger = logger;
            // All observer and controller creation starts from this subscription.
            _failoverSettingsModel.OnUpdate += HandleFailoverSettingsUpdate;
            _primaryStatusLock = asyncLockFactory.Create();
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Nothing runs here, because settings and status events drive all the work.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the observers' reconnect loops when the runtime stops.
        /// </summary>
        public override void Dispose()
        {
            _primaryStatusObserver?.Dispose();
            _secondaryStatusObserver?.Dispose();
            base.Dispose();
        }

        private void HandleFailoverSettingsUpdate(IFailoverSettings settings)
        {
            // Empty settings leave the current observers and controllers running unchanged.
            if (settings.IsEmpty)
            {
                return;
            }

            if (_primaryStatusObserver != null)
            {
                // Unhooked before disposal, so the replaced observer no longer calls into this
                // coordinator.
                _primaryStatusObserver.StatusUpdated -= HandlePrimaryStatusUpdate;
                _primaryStatusObserver.Dispose();
            }

            _primaryStatusObserver = _statusObserverFactory.CreateObserver(settings.PrimarySystemHost, settings.PrimarySystemPort);
            _primaryStatusObserver.StatusUpdated += HandlePrimaryStatusUpdate;

            if (_primaryActivityController != null)
            {
                _primaryActivityController.Dispose();
            }

            // The primary controller is created with true, and the secondary one with false below.
            _primaryActivityController = _activityControllerFactory.CreateController(true);

            if (_secondaryStatusObserver != null)
            {
                _secondaryStatusObserver.StatusUpdated -= HandleSecondaryStatusUpdate;
                _secondaryStatusObserver.Dispose();
            }

            _secondaryStatusObserver = _statusObserverFactory.CreateObserver(settings.SecondarySystemHost, settings.SecondarySystemPort);
            _secondaryStatusObserver.StatusUpdated += HandleSecondaryStatusUpdate;

            // Awaits the primary and then the secondary check in sequence, reading the observer
            // fields when the task runs rather than when it is created.
            LatestLicenseStatus = Task.Run(async () => {
                var primaryIsLicensed = await _primaryStatusObserver.IsFailoverLicensed;
                var secondaryIsLicensed = await _secondaryStatusObserver.IsFailoverLicensed;

                return (primaryIsLicensed, secondaryIsLicensed);
            });

            if (_secondaryActivityController != null)
            {
                _secondaryActivityController.Dispose();
            }

            _secondaryActivityController = _activityControllerFactory.CreateController(false);
        }

        /// <summary>
        /// Only primary updates can trigger a command; secondary updates are just forwarded.
        /// </summary>
        private async void HandlePrimaryStatusUpdate(SystemStatus currentStatus)
        {
            await _primaryStatusLock.ExecuteAsync(async () =>
            {
                StatusUpdated?.Invoke(currentStatus);

                // Ignore any events where the process has just started up as it hasn't been accurately calculated, it'll reflect
                // the healthy/otherwise equal to the current server time
                if (currentStatus.LastHealthStatusChangeTime != default(DateTime) &&
                    _failoverSettingsModel.IsAutomaticFailoverEnabled)
                {
                    if (currentStatus.HealthStatus != HealthStatus.Healthy)
                    {
                        // For example, a change to unhealthy at 10:00, seen at 10:06 with a
                        // threshold of 5, gives 6 minutes, and 6 > 5 activates; exactly 5 minutes
                        // does not.
                        var timeSinceLastHealthChange = DateTime.Now - currentStatus.LastHealthStatusChangeTime;

                        if (timeSinceLastHealthChange.TotalMinutes > _failoverSettingsModel.ActivateSecondaryMinutesThreshold)
                        {
                            // Acts only when the secondary reports Standby and no earlier command
                            // is still awaiting confirmation.
                            if (_secondaryStatusObserver.CurrentStatus.ActivityStatus == ActivityStatus.Standby && !IsStatusUpdatePending)
                            {
                                _logger.Log(LogType.Information, 0, $"Primary system has been unhealthy for {(int)timeSinceLastHealthChange.TotalMinutes} minutes and secondary is in standby, activating secondary");

                                var result = await _secondaryActivityController.Activate();

                                if (result.Succeeded)
                                {
                                    // A failed activation leaves the pending state unchanged, so
                                    // the next update can retry.
                                    _pendingStatusUpdateEndTime = DateTime.Now.AddSeconds(59);
                                    _pendingStatusUpdate = ActivityStatus.Active;
                                }
                            }
                        }
                    }
                    else if (currentStatus.HealthStatus == HealthStatus.Healthy)
                    {
                        var timeSinceLastHealthyChange = DateTime.Now - currentStatus.LastHealthStatusChangeTime;

                        // Mirrors the activation branch but measures time spent healthy, against
                        // its own threshold.
                        if (timeSinceLastHealthyChange.TotalMinutes > _failoverSettingsModel.DeactivateSecondaryMinutesThreshold)
                        {
                            // Deactivates only when the secondary reports Active and no command is
                            // pending.
                            if (_secondaryStatusObserver.CurrentStatus.ActivityStatus == ActivityStatus.Active && !IsStatusUpdatePending)
                            {
                                _logger.Log(
                                    LogType.Information,
                                    0,
                                    $"Primary system has returned to healthy for {(int)timeSinceLastHealthyChange.TotalMinutes} minutes and secondary is active, deactivating secondary");

                            var result = await _secondaryActivityController.Deactivate();

                            if (result.Succeeded)
                            {
                                _pendingStatusUpdateEndTime = DateTime.Now.AddSeconds(59);
                                _pendingStatusUpdate = ActivityStatus.Standby;
                            }
                        }
                    }
                }
            }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Secondary updates never start a command; they only reach monitoring.
        /// </summary>
        private void HandleSecondaryStatusUpdate(SystemStatus currentStatus)
        {
            StatusUpdated?.Invoke(currentStatus);
        }

        private bool IsStatusUpdatePending
        {
            get
            {
                // For example, after a successful activation at 10:00:00 the end time is 10:00:59;
                // at 10:00:30 a secondary still reporting Standby makes this true, while an Active
                // report or any time after 10:00:59 makes it false.
                return (_secondaryStatusObserver.CurrentStatus.ActivityStatus != _pendingStatusUpdate) && (DateTime.Now < _pendingStatusUpdateEndTime);
            }
        }

        /// <summary>
        /// Builds separate observers from the given settings, leaving the coordinator's own
        /// observers and LatestLicenseStatus untouched.
        /// </summary>
        public Task<(bool, bool)> GetLicenseStatus(IFailoverSettings settings)
        {
            var primaryStatusObserver = _statusObserverFactory.CreateObserver(settings.PrimarySystemHost, settings.PrimarySystemPort);
            var secondaryStatusObserver = _statusObserverFactory.CreateObserver(settings.SecondarySystemHost, settings.SecondarySystemPort);

            return Task.Run(async () => {
                var primaryIsLicensed = await primaryStatusObserver.IsFailoverLicensed;
                var secondaryIsLicensed = await secondaryStatusObserver.IsFailoverLicensed;

                return (primaryIsLicensed, secondaryIsLicensed);
            });
        }
    }
}
