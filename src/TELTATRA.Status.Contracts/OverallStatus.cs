/*
 * Defines the summary health levels, with None as the zero default.
 */
namespace TELTATRA.Status.Contracts;

public enum OverallStatus
{
    None = 0,
    Healthy = 1,
    Warning = 2,
    Error = 3,
}
