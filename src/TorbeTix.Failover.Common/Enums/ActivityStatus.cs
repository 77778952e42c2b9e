/*
 * Says whether a system is active, in standby or unreachable. Unreachable is zero, so it is the
 * default value.
 */
namespace TorbeTix.Failover.Common.Enums;

public enum ActivityStatus
{
    Unreachable = 0,
    Active = 1,
    Standby = 2
}
