using System;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Common.ServiceContracts;
using TorbeTix.Failover.Runtime.Activity;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Manual activation and deactivation of one system: refused unless that system's dispatcher
    /// passes its failover licence check, otherwise sent through an <see cref="IActivityController"/>.
    /// </summary>
    public class FailoverControlService : IFailoverControlService
    {
        private readonly IExternalServiceFactory _externalServiceFactory;
        private readonly IActivityControllerFactory _activityControllerFactory;
        private readonly IFailoverSettingsModel _settings;
        private readonly ILogger _logger;

        public FailoverControlService(IExternalServiceFactory externalServiceFactory, IActivityControllerFactory activityControllerFactory, IFailoverSettingsModel settings, ILogger logger)
        {
            _externalServiceFactory = externalServiceFactory;
            _activityControllerFactory = activityControllerFactory;
            _settings = settings;
            _logger = logger;
        }

        public ValueTask<GenericResult> ActivateSystemAsync(ManualControlRequestDto request) => SwitchAsync(request.TargetSystem, controller => controller.Activate());

        public ValueTask<GenericResult> DeactivateSystemAsync(ManualControlRequestDto request) => SwitchAsync(request.TargetSystem, controller => controller.Deactivate());

        private async ValueTask<GenericResult> SwitchAsync(SystemType system, Func<IActivityController, Task<GenericResult<bool>>> action)
        {
            var isPrimary = system == SystemType.Primary;
            var host = isPrimary ? _settings.PrimarySystemHost : _settings.SecondarySystemHost;
            var port = isPrimary ? _settings.PrimarySystemPort : _settings.SecondarySystemPort;

            var license = await CheckLicenseAsync(system, host, port);
            if (!license.Succeeded)
            {
                _logger.Log(LogType.WARN, 0, license.Error);
                return license;
            }

            using var controller = _activityControllerFactory.CreateController(isPrimary);
            var result = await action(controller);
            return result.Succeeded
                ? new GenericResult(true)
                : new GenericResult(false, result.Error ?? $"Unable to reach the dispatcher of the {system} system at {host}:{port}");
        }

        private async Task<GenericResult> CheckLicenseAsync(SystemType system, string host, int port)
        {
            try
            {
                var (success, dispatcherService) = await _externalServiceFactory.TryCreateStandbyActivateObserverService(host, port);
                if (!success)
                    return new GenericResult(false, $"Unable to reach the dispatcher of the {system} system at {host}:{port}");

                var license = await dispatcherService.CheckFailoverLicense();
                return license.Result
                    ? new GenericResult(true)
                    : new GenericResult(false, $"The {system} system {host}:{port} is not licensed for Failover");
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, 0, $"Error when checking the failover licence of {host}:{port}");
                return new GenericResult(false, $"Unable to check the failover licence of the {system} system at {host}:{port}: {ex.Message}");
            }
        }
    }
}
