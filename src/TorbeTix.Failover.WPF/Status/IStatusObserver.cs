/*
 * Defines the three health states a system can report and a disposable observer that exposes the
 * latest status, an event for each update and a license check.
 */
using System;
using TorbeTix.Failover.WPF.Dto;
using TorbeTix.Failover.WPF.Helpers;
using TELTATRA.BusinessCore.Interfaces;
using System.Threading.Tasks;
using TELTATRA.Extensions;

namespace TorbeTix.Failover.WPF.Status
{
    public enum HealthStatus
    {
        Unreachable,
        Healthy,
        Unhealthy,
    }

    public interface IStatusObserver : IDisposable
    {
        SystemStatus CurrentStatus { get; }

        event Action<SystemStatus> StatusUpdated;
        /// <summary>
        /// A task, so callers can await the license answer instead of blocking.
        /// </summary>
        Task<bool> IsFailoverLicensed { get; }
    }
}
