namespace TorbeTix.Failover.WPF.Status
{
    /// <summary>
    /// One server's status as an <see cref="IStatusObserver"/> reports it. Its members were read
    /// only by the older in-process FailoverCoordinator, which is kept out of the build.
    /// </summary>
    public class SystemStatus
    {
    }
}
