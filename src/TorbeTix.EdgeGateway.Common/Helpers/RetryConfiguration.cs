using System;
using TorbeTix.EdgeGateway.Common.Contracts;

namespace TorbeTix.EdgeGateway.Common.Helpers
{
    /// <inheritdoc/>
    public class RetryConfiguration:IActionRetryConfiguration
    {
        /// <inheritdoc/>
        public TimeSpan AttemptDelay { get; }

        /// <inheritdoc/>
        public string AttemptFailLogMessage { get;}

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryConfiguration"/> class.
        /// </summary>
        /// <param name="attemptDelay">The attempt delay.</param>
        /// <param name="attemptFailLogMessage">The attempt log message.</param>
        public RetryConfiguration(TimeSpan attemptDelay, string attemptFailLogMessage)
        {
            // Zero means the attempt runs without waiting.
            AttemptDelay = attemptDelay;
            // Logged as a warning after each failed attempt while failures are still logged.
            AttemptFailLogMessage = attemptFailLogMessage;
        }
    }
}
