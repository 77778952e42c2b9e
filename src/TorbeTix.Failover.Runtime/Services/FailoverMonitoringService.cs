/*
 * Turns the coordinator's status updates and settings changes into a private StateUpdated event
 * carrying a fresh snapshot of both systems and the automatic-failover flag. Each stream caller
 * subscribes its own bounded channel to that event, gets the current snapshot first, then whatever
 * the channel holds, and unsubscribes when the stream ends. The licence query waits a bounded time
 * for the coordinator's latest licence task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Common.ServiceContracts;
using TorbeTix.Failover.Runtime.Failover;
using TorbeTix.Failover.Runtime.Monitoring;
using TorbeTix.Failover.Runtime.Settings;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Streams a <see cref="FailoverStateDto"/> of the <see cref="FailoverCoordinator"/>'s two
    /// observed systems on every status update and settings change, and answers the licence query
    /// from the coordinator's latest licence status.
    /// </summary>
    public class FailoverMonitoringService : IFailoverMonitoringService
    {
        /// <summary>
        /// How long a licence query waits for the observers' first dispatcher connections.
        /// </summary>
        private static readonly TimeSpan LicenseTimeout = TimeSpan.FromSeconds(10);

        private readonly FailoverCoordinator _coordinator;
        private readonly IFailoverSettingsModel _settings;

        private event Action<FailoverStateDto> StateUpdated;

        public FailoverMonitoringService(FailoverCoordinator coordinator, IFailoverSettingsModel settings)
        {
            _coordinator = coordinator;
            _settings = settings;
            // Because of the null-conditional Invoke, GetState is evaluated only when at least one
            // stream is subscribed.
            _coordinator.StatusUpdated += _ => StateUpdated?.Invoke(GetState());
            _settings.OnUpdate += _ => StateUpdated?.Invoke(GetState());
        }

        public async IAsyncEnumerable<FailoverStateDto> GetFailoverStateStream([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // With capacity 64 and DropOldest, a slow reader loses the oldest snapshots rather
            // than blocking the event raiser. For example, a 65th queued update evicts the first,
            // and TryWrite still succeeds.
            var updates = Channel.CreateBounded<FailoverStateDto>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });
            Action<FailoverStateDto> onUpdate = state => updates.Writer.TryWrite(state);
            StateUpdated += onUpdate;
            try
            {
                // The handler is subscribed before this first snapshot is built, so an update
                // raised in between is queued rather than lost.
                yield return GetState();
                while (await updates.Reader.WaitToReadAsync(cancellationToken))
                {
                    while (updates.Reader.TryRead(out var state))
                        yield return state;
                }
            }
            finally
            {
                // Runs when the caller stops enumerating or the token cancels WaitToReadAsync, so
                // the event keeps no handler for a finished stream.
                StateUpdated -= onUpdate;
            }
        }

        public async ValueTask<LicenseStatusDto> GetLicenseStatusAsync()
        {
            var licenseStatus = _coordinator.LatestLicenseStatus;
            if (licenseStatus == null)
                return new LicenseStatusDto();

            try
            {
                // If the task is unfinished after 10 seconds, WaitAsync throws TimeoutException.
                // That case, like a null task, answers with an empty DTO.
                var (primaryLicensed, secondaryLicensed) = await licenseStatus.WaitAsync(LicenseTimeout);
                return new LicenseStatusDto { IsPrimaryLicensed = primaryLicensed, IsSecondaryLicensed = secondaryLicensed };
            }
            catch (TimeoutException)
            {
                return new LicenseStatusDto();
            }
        }

        private FailoverStateDto GetState()
        {
            return new FailoverStateDto
            {
                PrimarySystemStatus = ToDto(_coordinator.PrimaryStatus),
                SecondarySystemStatus = ToDto(_coordinator.SecondaryStatus),
                IsAutomaticFailoverEnabled = _settings.IsAutomaticFailoverEnabled
            };
        }

        /// <summary>
        /// A null status gives an empty DTO, and a null health or activity value is reported as
        /// Unreachable.
        /// </summary>
        private static SystemStatusDto ToDto(SystemStatus status)
        {
            if (status == null)
                return new SystemStatusDto();

            return new SystemStatusDto
            {
                Host = status.Host,
                HealthStatus = status.HealthStatus ?? HealthStatus.Unreachable,
                ActivityStatus = status.ActivityStatus ?? ActivityStatus.Unreachable,
                LastHealthStatusChangeTime = status.LastHealthStatusChangeTime,
                LastActivityStatusChangeTime = status.LastActivityStatusChangeTime
            };
        }
    }
}
