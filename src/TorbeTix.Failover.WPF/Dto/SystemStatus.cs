using System;
using TorbeTix.Failover.Common.Enums;

namespace TorbeTix.Failover.WPF.Dto;

/// <summary>
/// Represents a DTO object containing details about the current status of a failover
/// system (primary or secondary).
/// </summary>
public class SystemStatus
{
    /// <summary>
    /// Gets or sets the failover system host name.
    /// </summary>
    public string Host { get; set; }

    /// <summary>
    /// Gets or sets the health status. A value of null is returned when the system is unreachable.
    /// </summary>
    public HealthStatus? HealthStatus { get; set; }

    /// <summary>
    /// Gets or sets the time of the last health status change.
    /// </summary>
    public DateTime LastHealthStatusChangeTime { get; set; }

    /// <summary>
    /// Gets or sets the activity status. A value of null is returned when the system is unreachable.
    /// </summary>
    public ActivityStatus? ActivityStatus { get; set; }

    /// <summary>
    /// Gets or sets the time of the last activity status change.
    /// </summary>
    public DateTime LastActivityStatusChangeTime { get; set; }
}
