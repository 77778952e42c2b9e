using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Common.ServiceContracts;
using TorbeTix.Failover.Runtime.Monitoring;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Interfaces;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Watches both configured systems with one <see cref="StatusObserver"/> each, made again when
    /// the settings change, and streams a <see cref="FailoverStateDto"/> on every status update.
    /// </summary>
    public class FailoverMonitoringService : IFailoverMonitoringService, IDisposable
    {
        /// <summary>
        /// How long a licence query waits for an observer's first dispatcher connection.
        /// </summary>
        private static readonly TimeSpan LicenseTimeout = TimeSpan.FromSeconds(10);

        private readonly IExternalServiceFactory _externalServiceFactory;
        private readonly IFailoverSettingsModel _settings;
        private readonly ILogger _logger;
        private readonly object _sync = new();
        private IStatusObserver _primaryObserver;
        private IStatusObserver _secondaryObserver;

        private event Action<FailoverStateDto> StateUpdated;

        public FailoverMonitoringService(IExternalServiceFactory externalServiceFactory, IFailoverSettingsModel settings, ILogger logger)
        {
            _externalServiceFactory = externalServiceFactory;
            _settings = settings;
            _logger = logger;
            _settings.OnUpdate += _ => CreateObservers();
            CreateObservers();
        }

        public async IAsyncEnumerable<FailoverStateDto> GetFailoverStateStream([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var updates = Channel.CreateBounded<FailoverStateDto>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });
            Action<FailoverStateDto> onUpdate = state => updates.Writer.TryWrite(state);
            StateUpdated += onUpdate;
            try
            {
                yield return GetState();
                while (await updates.Reader.WaitToReadAsync(cancellationToken))
                {
                    while (updates.Reader.TryRead(out var state))
                        yield return state;
                }
            }
            finally
            {
                StateUpdated -= onUpdate;
            }
        }

        public async ValueTask<LicenseStatusDto> GetLicenseStatusAsync()
        {
            IStatusObserver primary, secondary;
            lock (_sync)
            {
                primary = _primaryObserver;
                secondary = _secondaryObserver;
            }

            var primaryLicensed = IsLicensed(primary);
            var secondaryLicensed = IsLicensed(secondary);
            return new LicenseStatusDto
            {
                IsPrimaryLicensed = await primaryLicensed,
                IsSecondaryLicensed = await secondaryLicensed
            };
        }

        public void Dispose()
        {
            lock (_sync)
            {
                DisposeObservers();
            }
        }

        private static async Task<bool> IsLicensed(IStatusObserver observer)
        {
            if (observer == null)
                return false;

            try
            {
                return await observer.IsFailoverLicensed.WaitAsync(LicenseTimeout);
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        private void CreateObservers()
        {
            lock (_sync)
            {
                DisposeObservers();
                if (_settings.IsEmpty)
                {
                    _logger.Log(LogType.WARN, 0, "No failover systems are configured; monitoring is idle");
                }
                else
                {
                    _primaryObserver = new StatusObserver(_externalServiceFactory, _logger, _settings.PrimarySystemHost, _settings.PrimarySystemPort);
                    _secondaryObserver = new StatusObserver(_externalServiceFactory, _logger, _settings.SecondarySystemHost, _settings.SecondarySystemPort);
                    _primaryObserver.StatusUpdated += OnStatusUpdated;
                    _secondaryObserver.StatusUpdated += OnStatusUpdated;
                }
            }

            StateUpdated?.Invoke(GetState());
        }

        private void DisposeObservers()
        {
            foreach (var observer in new[] { _primaryObserver, _secondaryObserver })
            {
                if (observer == null)
                    continue;
                observer.StatusUpdated -= OnStatusUpdated;
                observer.Dispose();
            }

            _primaryObserver = null;
            _secondaryObserver = null;
        }

        private void OnStatusUpdated(SystemStatus status) => StateUpdated?.Invoke(GetState());

        private FailoverStateDto GetState()
        {
            lock (_sync)
            {
                return new FailoverStateDto
                {
                    PrimarySystemStatus = ToDto(_primaryObserver?.CurrentStatus),
                    SecondarySystemStatus = ToDto(_secondaryObserver?.CurrentStatus),
                    IsAutomaticFailoverEnabled = _settings.IsAutomaticFailoverEnabled
                };
            }
        }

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
