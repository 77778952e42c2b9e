using TorbeTix.EdgeGateway.Common.Logger;
using System.Threading.Tasks;

namespace TorbeTix.EdgeGateway.Common.Contracts
{
    /// <summary>
    /// Manage retry to execute a task if it failed
    /// </summary>
    public interface IActionRetry
    {
        /// <summary>
        /// The state of one retry loop, which can be started once and cancelled.
        /// </summary>
        bool IsActive { get; }
        Task RetryTask { get; }
        bool IsAttemptFailLogged { get; }

        int ExecutedAttempts { get; }
        IActionRetryConfiguration CurrentAttemptConfiguration { get; }

        IServiceLogger Logger { get; set; }

        Task Start();
        void Cancel();
    }
}
