/*
 * Keeps a queue encryption key renewed on a schedule. StartAsync stores the key info and a renewal
 * delegate, then compares the key's age with a period read from settings. An overdue key is
 * renewed at once; otherwise a one-shot timer is armed for the time left, and each firing repeats
 * the check and arms the timer again while started. A successful renewal replaces the stored key
 * info and raises KeyUpdated. Stop only clears the started flag, which makes pending and later
 * timer firings do nothing.
 */
#nullable disable
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.CloudApiDto;
using System;
using System.Threading.Tasks;
using System.Timers;
using TELTATRA.BusinessCore.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using ILogger = TELTATRA.BusinessCore.Interfaces.ILogger;
using Timer = System.Timers.Timer;

namespace TorbeTix.EdgeGateway.Common.Communication
{
    public sealed class KeyRefresh : IKeyRefresh
    {
        private const string RuntimeKeyRefreshInDaysKeyName = "RuntimeKeyRefreshInDays";
        /// <summary>
        /// Passed as the fallback value to the settings lookup for the renewal period.
        /// </summary>
        private const double RuntimeKeyRefreshInDaysDefaultValue = 90d;

        private readonly IAppSettings _settings;
        private readonly ILogger _logger;
        public event EventHandler<QueueInfo> KeyUpdated;

        public KeyRefresh(IAppSettings settings, ILogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        #region Getter/setter

        private readonly Concurrent<Func<ValueTask<GenericResult<QueueInfo>>>> _refreshKeyDelegate = new Concurrent<Func<ValueTask<GenericResult<QueueInfo>>>>(null);          // The delegate to refresh the key

        private readonly Concurrent<QueueInfo> _keyInfo = new Concurrent<QueueInfo>(null);          // Key information

        private readonly Concurrent<Timer> _refreshTimer = new Concurrent<Timer>(null);          // Refresh timer

        private readonly Concurrent<bool> _isStarted = new Concurrent<bool>(false);          // Indicates if the refresh mechanism is started

        #endregion

        public async ValueTask StartAsync(QueueInfo keyInfo, Func<ValueTask<GenericResult<QueueInfo>>> refreshKeyDelegate)
        {
            // A repeat call while started returns here, leaving the stored key info and delegate
            // unchanged.
            if (!_isStarted.TryUpdate(_ => true)) // Already started, do nothing
                return;

            _keyInfo.TryUpdate(_ => keyInfo);
            _refreshKeyDelegate.TryUpdate(_ => refreshKeyDelegate);
            // The key passed in is checked right away and awaited, so a key that is already
            // overdue is renewed before StartAsync completes.
            await VerifyKeyDateAsync(keyInfo).ConfigureAwait(false);
        }

        public void Stop()
        {
            _isStarted.TryUpdate(_ => false);
        }

        #region Timer

        private async ValueTask VerifyKeyDateAsync(QueueInfo keyInfo)
        {
            TimeSpan age = DateTime.Now - keyInfo.KeyDate;
            TimeSpan refreshPeriod = GetRefreshTimeSpan();

            // With the default 90-day period, a key dated 30 days ago gets a timer for the
            // remaining 60 days, while a key 95 days old is renewed now.
            if (age >= refreshPeriod)
            {
                await RefreshKeyAsync().ConfigureAwait(false);
                // The next check is a full period away whether the renewal worked or not, so a
                // failed renewal is retried on a later timer firing rather than at once.
                SetupRefreshTimer(refreshPeriod);
            }
            else
            {
                TimeSpan startIn = refreshPeriod - age;
                SetupRefreshTimer(startIn > TimeSpan.Zero ? startIn : refreshPeriod);
            }
        }

        private TimeSpan GetRefreshTimeSpan()
        {
            return TimeSpan.FromDays(_settings.TryGetValue(RuntimeKeyRefreshInDaysKeyName, RuntimeKeyRefreshInDaysDefaultValue));
        }

        private async ValueTask RefreshKeyAsync()
        {
            // A delegate that throws counts as a failed renewal, so the next check is still set up.
            GenericResult<QueueInfo> response;
            try
            {
                response = await _refreshKeyDelegate.Value().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text that is logged below.
                response = new GenericResult<QueueInfo>(false, ex.Message);
            }

            // A successful response with a null result counts as a failure, so the stored key
            // stays and subscribers are not notified.
            if (!response.Succeeded || response.Result == null)
            {
                _logger.Log(LogType.Error, "Failed to refresh Runtime master key.\n" + response.Error);
                return;
            }

            // The new info is stored before the event is raised, so the next timer check measures
            // age from the new key's date.
            _keyInfo.TryUpdate(_ => response.Result);
            _logger.Log(LogType.Information, "Runtime master key is updated");
            RaiseKeyChanged(response.Result);
        }

        private void SetupRefreshTimer(TimeSpan interval)
        {
            if (!_isStarted.Value) // Stopped, do nothing
                return;

            _refreshTimer.TryUpdate(timer =>
            {
                if (timer == null)
                {
                    // The timer is created on first use and reused; with AutoReset false each arm
                    // fires once, and the next check arms it again.
                    timer = new Timer
                    {
                        AutoReset = false,
                        Enabled = false
                    };
                    timer.Elapsed += HandleRefreshTimerOnElapsed;
                }

                // System.Timers.Timer rejects intervals above int.MaxValue milliseconds, about
                // 24.8 days. A 60-day wait therefore fires early at the cap, and the age check
                // then arms the timer for what is left.
                timer.Interval = interval.TotalMilliseconds > int.MaxValue ? int.MaxValue : interval.TotalMilliseconds; // Max interval value
                timer.Start();

                return timer;
            });
        }

        /// <summary>
        /// This is async void because it is a timer event handler; a failed renewal is logged in
        /// RefreshKeyAsync.
        /// </summary>
        private async void HandleRefreshTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer keeps running after Stop; this check is what keeps a pending firing from
            // renewing or arming again.
            if (!_isStarted.Value) // Stopped, do nothing
                return;

            // Uses the stored key info, which holds the latest renewed key rather than the one
            // first passed to StartAsync.
            await VerifyKeyDateAsync(_keyInfo.Value).ConfigureAwait(false);
        }

        #endregion

        private void RaiseKeyChanged(QueueInfo keyInfo) => KeyUpdated?.Invoke(this, keyInfo);

        public void Dispose()
        {
            Stop();

            // The timer is disposed and cleared to null, so a later start builds a new one.
            _refreshTimer.TryUpdate(timer =>
            {
                timer?.Dispose();
                return null;
            });
        }
    }
}
