/*
 * Selects one of the two systems. Primary is zero, so it is the default value.
 */
namespace TorbeTix.Failover.Common.Enums;

public enum SystemType
{
    Primary = 0,
    Secondary = 1
}
