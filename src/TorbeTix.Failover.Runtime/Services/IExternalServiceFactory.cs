/*
 * Declares asynchronous factories that, given a host and port, each return a success flag paired
 * with a standby-activate dispatcher service, a standby-activate observer or a status runtime
 * service.
 */
using System.Threading.Tasks;
using TELTATRA.Dispatcher.Contracts;
using TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate;
using TELTATRA.Status.Contracts;

namespace TorbeTix.Failover.Runtime.Services
{
    public interface IExternalServiceFactory
    {
        Task<(bool success, IFailoverStandbyActivate dispatcherService)> TryCreateStandbyActivateService(string host, int port);
        Task<(bool success, IStandbyActivateObserver dispatcherService)> TryCreateStandbyActivateObserverService(string host, int port);
        Task<(bool success, IStatusRuntime statusService)> TryCreateStatusService(string host, int port);
    }
}
