using System;
using System.Threading.Tasks;

namespace TorbeTix.Failover.Runtime.Monitoring
{
    /// <summary>
    /// Watches one WIN-911 system's health and activity.
    /// </summary>
    public interface IStatusObserver : IDisposable
    {
        SystemStatus CurrentStatus { get; }

        event Action<SystemStatus> StatusUpdated;

        Task<bool> IsFailoverLicensed { get; }
    }
}
