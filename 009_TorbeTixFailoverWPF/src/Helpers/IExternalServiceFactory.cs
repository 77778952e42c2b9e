using System.Threading.Tasks;
using TELTATRA.Dispatcher.Contracts;
using TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate;
using TELTATRA.Status.Contracts;

namespace TorbeTix.Failover.WPF.Helpers
{
    /// <summary>
    /// Each method returns a success flag; callers check it before using the returned service.
    /// </summary>
    public interface IExternalServiceFactory
    {
        Task<(bool Success, IFailoverStandbyActivate DispatcherService)> TryCreateStandbyActivateService(string host, int port);
        Task<(bool Success, IStandbyActivateObserver StatusService)> TryCreateStandbyActivateObserverService(string host, int port);
        Task<(bool Success, IStatusRuntime StatusObserverService)> TryCreateStatusService(string host, int port);
    }
}
