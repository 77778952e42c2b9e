/*
 * Describes one retry attempt: its delay and its failure log message.
 */
using System;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    public interface IActionRetryConfiguration
    {
        TimeSpan AttemptDelay { get; }
        string AttemptFailLogMessage { get; }
    }
}
