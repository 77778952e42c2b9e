/*
 * Runs a caller-supplied sync or async action over and over until it reports success, is
 * cancelled, or no attempt configuration exists, waiting each attempt's configured delay first.
 * The action receives a flag saying whether its failures should be logged, which turns false once
 * the attempt counter passes the number of configurations. Start creates the looping task or
 * returns the one still running, and Cancel clears the active flag and counter that the loop
 * checks after each attempt. The counter also picks which configuration applies, with the last one
 * reused for every later attempt.
 */
namespace TorbeTix.EdgeGateway.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Contracts;
    using Logger;
    using TELTATRA.BusinessCore.Enumerations;
    using TELTATRA.BusinessCore.Helpers;
    using TELTATRA.BusinessCore.Interfaces;

    /// <summary>
    /// Retries a any action a given number of times with specified attempts configuration.
    /// </summary>
    public class ActionRetry:IActionRetry
    {
        private readonly bool _isAsync;
        private readonly Func<bool, bool> _actionDelegate;
        private readonly Func<bool, Task<bool>> _actionDelegateAsync;
        private readonly IConcurrent<int> _currentAttempt = new Concurrent<int>(0);
        private readonly IConcurrent<bool> _isActive = new Concurrent<bool>(false);
        private readonly IConcurrent<Task> _retryTask = new Concurrent<Task>(null);

        /// <inheritdoc/>
        public IServiceLogger Logger { get; set; } = new ServiceLogger();

        /// <inheritdoc/>
        public bool IsActive => _isActive.Value;

        /// <inheritdoc/>
        public Task RetryTask => _retryTask.Value;

        /// <inheritdoc/>
        public int AttemptsToBeLogged { get; }

        /// <inheritdoc/>
        public List<IActionRetryConfiguration> AttemptsConfiguration { get; }

        /// <inheritdoc/>
        public bool IsAttemptFailLogged =>  _currentAttempt.Value <= AttemptsToBeLogged;

        /// <inheritdoc/>
        public int ExecutedAttempts => _currentAttempt.Value;

        /// <inheritdoc/>
        public IActionRetryConfiguration CurrentAttemptConfiguration => GetCurrentAttemptConfiguration();
       
        /// <summary>
        /// An empty or null list makes AttemptsToBeLogged zero and CurrentAttemptConfiguration
        /// null, so the loop runs the action once with no delay and stops.
        /// </summary>
        private ActionRetry(List<IActionRetryConfiguration> configuration)
        {
            AttemptsConfiguration = configuration ?? new List<IActionRetryConfiguration>();
            AttemptsToBeLogged = AttemptsConfiguration.Count;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionRetry"/> class.
        /// </summary>
        /// <param name="actionDelegate">Delegate that performs the action.</param>
        /// <param name="configuration">Attempts configuration.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public ActionRetry(Func<bool, bool> actionDelegate, List<IActionRetryConfiguration> configuration)
            : this(configuration)
        {
            _actionDelegate = actionDelegate ?? throw new ArgumentNullException(nameof(actionDelegate));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionRetry"/> class.
        /// </summary>
        /// <param name="actionDelegate">Delegate that performs the action.</param>
        /// <param name="configuration">Attempts configuration.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public ActionRetry(Func<bool, Task<bool>> actionDelegate, List<IActionRetryConfiguration> configuration)
            : this(configuration)
        {
            _isAsync = true;
            _actionDelegateAsync = actionDelegate ?? throw new ArgumentNullException(nameof(actionDelegate));
        }

        /// <inheritdoc/>
        public Task Start()
        {
            _isActive.TryUpdate(_ => true);
            // A task that is still running is kept, so calling Start again during a loop, even
            // after Cancel, joins that loop instead of starting a second one; the active flag is
            // set first so that a new loop enters its while.
            _retryTask.TryUpdate(currentTask => currentTask != null && !currentTask.IsCompleted ? 
                currentTask : 
                ExecuteAction());
            return _retryTask.Value;
        }
     
        /// <inheritdoc/>
        public void Cancel()
        {
            Deactivate();
        }

        private void Deactivate()
        {
            _isActive.TryUpdate(_ => false);
            _currentAttempt.TryUpdate(_ => 0);
        }

        /// <summary>
        /// Gets the attempt configuration for the current attempt.
        /// </summary>
        /// <returns></returns>
        private IActionRetryConfiguration GetCurrentAttemptConfiguration()
        {
            var currentAttempt = _currentAttempt.Value;
            // With two configurations, attempts 0 and 1 use their own entries and attempt 2 onward
            // reuses entry 1.
            if (currentAttempt < AttemptsConfiguration.Count)
            {
                return AttemptsConfiguration[currentAttempt];
            }

            return AttemptsConfiguration.LastOrDefault();
        }

        private async Task ExecuteAction()
        {
            var isSucceeded = false;
            while (IsActive)
            {
                var attemptConfiguration = CurrentAttemptConfiguration;
                // Cancel does not interrupt this delay; the action still runs once after it before
                // the loop sees the cleared flag.
                if (attemptConfiguration != null && attemptConfiguration.AttemptDelay.Ticks != 0)
                {
                    await Task.Delay(attemptConfiguration.AttemptDelay);
                }

                try
                {
                    isSucceeded = _isAsync ? await _actionDelegateAsync(IsAttemptFailLogged) : _actionDelegate(IsAttemptFailLogged);
                }
                catch (Exception ex)
                {
                    if (IsAttemptFailLogged)
                    {
                        Logger.LogException(ex);
                    }
                }

                // A null configuration means an empty list, so the action gets exactly one try.
                // isSucceeded is not reset on each pass, and this changes nothing because a true
                // value has already left the loop.
                if (isSucceeded || !IsActive || attemptConfiguration == null)
                {
                    break;
                }

                if (IsAttemptFailLogged)
                {
                    Logger.Log(LogType.Warning, 0, attemptConfiguration.AttemptFailLogMessage);
                }
                // With two configurations, failures at counter values 0, 1 and 2 are logged and
                // later ones are silent.
                _currentAttempt.TryUpdate(current => current + 1);
            }

            // Resets the counter to zero, so ExecutedAttempts reads 0 once the loop ends, whether
            // by success or by cancellation.
            Deactivate();
        }
    }
}
