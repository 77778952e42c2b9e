using TorbeTix.Failover.Runtime.Services;
using TELTATRA.BusinessCore.Interfaces;

namespace TorbeTix.Failover.Runtime.Monitoring
{
    /// <summary>
    /// Makes a <see cref="StatusObserver"/> for each system, all sharing one service factory and logger.
    /// </summary>
    public class StatusObserverFactory : IStatusObserverFactory
    {
        private readonly IExternalServiceFactory _externalServiceFactory;
        private readonly ILogger _logger;

        public StatusObserverFactory(IExternalServiceFactory externalServiceFactory, ILogger logger)
        {
            _externalServiceFactory = externalServiceFactory;
            _logger = logger;
        }

        public IStatusObserver CreateObserver(string host, int port) => new StatusObserver(_externalServiceFactory, _logger, host, port);
    }
}
