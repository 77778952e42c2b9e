/*
 * Creates a status observer for one host and port, one for each monitored system.
 */
namespace TorbeTix.Failover.Runtime.Monitoring
{
    public interface IStatusObserverFactory
    {
        IStatusObserver CreateObserver(string host, int port);
    }
}
