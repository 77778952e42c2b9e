/*
 * Handles manual activation and deactivation requests through one shared path. That path looks up
 * the target system's host and port in the settings and creates a controller for the primary or
 * secondary. It runs the matching controller call and turns its result into a GenericResult,
 * disposing the controller afterwards.
 */
using System;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Common.ServiceContracts;
using TorbeTix.Failover.Runtime.Activity;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Manual activation and deactivation of one system, sent through an
    /// <see cref="IActivityController"/>, which refuses it unless that system's dispatcher passes
    /// its failover licence check.
    /// </summary>
    public class FailoverControlService : IFailoverControlService
    {
        private readonly IActivityControllerFactory _activityControllerFactory;
        private readonly IFailoverSettingsModel _settings;

        public FailoverControlService(IActivityControllerFactory activityControllerFactory, IFailoverSettingsModel settings)
        {
            _activityControllerFactory = activityControllerFactory;
            _settings = settings;
        }

        public ValueTask<GenericResult> ActivateSystemAsync(ManualControlRequestDto request) => SwitchAsync(request.TargetSystem, controller => controller.Activate());

        public ValueTask<GenericResult> DeactivateSystemAsync(ManualControlRequestDto request) => SwitchAsync(request.TargetSystem, controller => controller.Deactivate());

        /// <summary>
        /// Any SystemType other than Primary is treated as the secondary. Host and port are read
        /// only for the error text; the controller is chosen by the isPrimary flag alone. A failure
        /// that carries its own error returns that error. Without one, the text names the system
        /// and its endpoint, for example the secondary at its configured host and port.
        /// </summary>
        private async ValueTask<GenericResult> SwitchAsync(SystemType system, Func<IActivityController, Task<GenericResult<bool>>> action)
        {
            var isPrimary = system == SystemType.Primary;
            var host = isPrimary ? _settings.PrimarySystemHost : _settings.SecondarySystemHost;
            var port = isPrimary ? _settings.PrimarySystemPort : _settings.SecondarySystemPort;

            using var controller = _activityControllerFactory.CreateController(isPrimary);
            var result = await action(controller);
            return result.Succeeded
                ? new GenericResult(true)
                : new GenericResult(false, result.Error ?? $"Unable to reach the dispatcher of the {system} system at {host}:{port}");
        }
    }
}
