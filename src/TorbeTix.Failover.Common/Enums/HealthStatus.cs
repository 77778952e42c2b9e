/*
 * Says whether a system is healthy, unhealthy or unreachable. Unreachable is zero, so an unset
 * value reads as unreachable.
 */
namespace TorbeTix.Failover.Common.Enums;

public enum HealthStatus
{
    Unreachable = 0,
    Healthy = 1,
    Unhealthy = 2
}
