/*
 * Sends activate and standby requests for one failover server, either the primary or the
 * secondary, to that server's dispatcher service. The factory holds the shared logger, settings
 * model and service factory, and builds a new controller for the chosen role on each call.
 * Activate and Deactivate take the same path. They run the licence check first, then obtain a
 * standby/activate service for the stored host and port, build the request and send it. Any
 * failure comes back as a false GenericResult rather than an exception. Controllers keep no
 * changing state, since every field is readonly.
 */
using Microsoft.Extensions.Configuration;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.Runtime.Services;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;
using System.Threading.Tasks;

namespace TorbeTix.Failover.Runtime.Activity
{
    public interface IActivityControllerFactory
    {
        /// <summary>
        /// True builds a controller for the primary host and port, false for the secondary.
        /// </summary>
        IActivityController CreateController(bool isPrimary);
    }

    /// <summary>
    /// Builds controllers that share one logger, settings model and service factory and differ only
    /// in which server they target.
    /// </summary>
    public class ActivityControllerFactory : IActivityControllerFactory
    {
        private readonly ILogger _logger;
        private readonly IFailoverSettingsModel _failoverSettingsModel;
        private readonly IExternalServiceFactory _dispatcherServiceFactory;

        public ActivityControllerFactory(
            ILogger logger,
            IFailoverSettingsModel failoverSettingsModel,
            IExternalServiceFactory dispatcherServiceFactory)
        {
            _logger = logger;
            _failoverSettingsModel = failoverSettingsModel;
            _dispatcherServiceFactory = dispatcherServiceFactory;
        }

        /// <summary>
        /// Each call reads the settings model as it stands at that moment, so calling again after a
        /// settings change gives a controller with the new host, port and messages.
        /// </summary>
        public IActivityController CreateController(bool isPrimary)
        {
            return new ActivityController(
                _logger,
                _failoverSettingsModel,
                _dispatcherServiceFactory,
                isPrimary);
        }
    }

    public interface IActivityController : System.IDisposable
    {
        bool IsPrimary { get; }

        Task<GenericResult<bool>> Activate();

        Task<GenericResult<bool>> Deactivate();
    }

    /// <summary>
    /// Sends activate and standby requests to one server's dispatcher service.
    /// </summary>
    public class ActivityController : IActivityController, System.IDisposable
    {
        private readonly ILogger _logger;
        private readonly IFailoverSettingsModel _failoverSettingsModel;
        private readonly IExternalServiceFactory _dispatcherServiceFactory;

        private readonly string _host;
        private readonly int _port;
        private readonly string _activationMessage;
        private readonly string _deactivationMessage;
        /// <summary>
        /// Used to pick the host and port, set IsPrimary on each request and name the system in
        /// licence messages.
        /// </summary>
        private readonly bool _isPrimary;

        public bool IsPrimary => _isPrimary;

        public ActivityController(
            ILogger logger,
            IFailoverSettingsModel failoverSettingsModel,
            IExternalServiceFactory dispatcherServiceFactory,
            bool isPrimary)
        {
            _logger = logger;
            _failoverSettingsModel = failoverSettingsModel;
            _dispatcherServiceFactory = dispatcherServiceFactory;

            // Host, port and messages are copied at construction, so a controller keeps the
            // settings it was built with; a settings change needs a new controller.
            _host = isPrimary ? failoverSettingsModel.PrimarySystemHost : failoverSettingsModel.SecondarySystemHost;
            _port = isPrimary ? failoverSettingsModel.PrimarySystemPort : failoverSettingsModel.SecondarySystemPort;
            _activationMessage = failoverSettingsModel.ActivationMessage;
            _deactivationMessage = failoverSettingsModel.DeactivationMessage;
            _isPrimary = isPrimary;
        }

        /// <summary>
        /// Returns false instead of throwing when the licence check refuses, the service cannot be
        /// obtained or the call fails; only in the failure case is the exception message included.
        /// </summary>
        public async Task<GenericResult<bool>> Activate()
        {
            // The licence result is returned unchanged when it fails, so the caller receives the
            // refusal text and no dispatcher service is requested.
            var license = await CheckLicense();
            if (!license.Succeeded)
                return license;

            try
            {
                _logger.Log(LogType.Information, $"Obtaining dispatcher service for {_host}");

                // The service is used only when success is true.
                var (success, dispatcherService) = await _dispatcherServiceFactory.TryCreateStandbyActivateService(_host, _port);

                if (!success)
                {
                    _logger.Log(LogType.Error, 0, $"Error when obtaining dispatcher service for {_host}");
                    // This failure carries no message, unlike a refused licence or a thrown
                    // exception.
                    return new GenericResult<bool>(false);
                }

                // Activation sets Reset to true; the standby request has no such field.
                var request = new TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate.FailoverActiveRequest
                {
                    IsPrimary = _isPrimary,
                    Reset = true,
                    ShouldSendMessage = _failoverSettingsModel.IsSendMessageToCannedRoleEnabled,
                    Message = _activationMessage
                };

                // The success log below is reached only after this await completes. An exception
                // here goes to the catch and skips that log.
                await dispatcherService.FailoverSetActive(request);

                _logger.Log(LogType.Information, $"Sent activation request to dispatcher {_host}");
            }
            catch (System.Exception ex)
            {
                _logger.LogException(ex, 0, $"Error when activating {_host}");
                return new GenericResult<bool>(false, ex.Message);
            }

            // Reached only when the licence check passed and the request was sent without an
            // exception.
            return new GenericResult<bool>(true);
        }

        /// <summary>
        /// Same flow as Activate but sends a standby request with the deactivation message.
        /// </summary>
        public async Task<GenericResult<bool>> Deactivate()
        {
            var license = await CheckLicense();
            if (!license.Succeeded)
                return license;

            try
            {
                _logger.Log(LogType.Information, $"Obtaining dispatcher service for {_host}");

                // This uses the same standby/activate service as Activate. Only the licence check
                // uses the observer service.
                var (success, dispatcherService) = await _dispatcherServiceFactory.TryCreateStandbyActivateService(_host, _port);

                if (!success)
                {
                    _logger.Log(LogType.Error, 0, $"Error when obtaining dispatcher service for {_host}");
                    return new GenericResult<bool>(false);
                }

                var request = new TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate.FailoverStandbyRequest
                {
                    IsPrimary = _isPrimary,
                    ShouldSendMessage = _failoverSettingsModel.IsSendMessageToCannedRoleEnabled,
                    Message = _deactivationMessage
                };

                // A standby request carries no Reset field, so only IsPrimary, ShouldSendMessage
                // and the deactivation message are sent.
                await dispatcherService.FailoverSetStandby(request);

                _logger.Log(LogType.Information, $"Sent deactivation request to dispatcher {_host}");
            }
            catch (System.Exception ex)
            {
                _logger.LogException(ex, 0, $"Error when deactivating {_host}");
                return new GenericResult<bool>(false, ex.Message);
            }

            // Reached only when the licence check passed and the standby request was sent without
            // an exception.
            return new GenericResult<bool>(true);
        }

        /// <summary>
        /// The failover licence check that every switch passes first, manual or automatic: a failed
        /// result, logged, unless this server's dispatcher reports it licensed for Failover.
        /// </summary>
        private async Task<GenericResult<bool>> CheckLicense()
        {
            // Used only in the refusal texts, for example "The Secondary system host:port is not
            // licensed for Failover".
            var system = _isPrimary ? SystemType.Primary : SystemType.Secondary;
            string refusal;
            try
            {
                // The check goes through the observer service, not the standby/activate service
                // used for the actual switch.
                var (success, dispatcherService) = await _dispatcherServiceFactory.TryCreateStandbyActivateObserverService(_host, _port);
                if (!success)
                    refusal = $"Unable to reach the dispatcher of the {system} system at {_host}:{_port}";
                else if ((await dispatcherService.CheckFailoverLicense()).Result)
                    return new GenericResult<bool>(true);
                else
                    refusal = $"The {system} system {_host}:{_port} is not licensed for Failover";
            }
            catch (System.Exception ex)
            {
                // An exception is logged here with its details and then logged again as a warning
                // below, so it appears twice in the log.
                _logger.LogException(ex, 0, $"Error when checking the failover licence of {_host}:{_port}");
                refusal = $"Unable to check the failover licence of the {system} system at {_host}:{_port}: {ex.Message}";
            }

            // All three refusal cases end here: the service could not be obtained, the server is
            // not licensed, or the check threw. Each is logged as a warning and returned with its
            // refusal text.
            _logger.Log(LogType.Warning, 0, refusal);
            return new GenericResult<bool>(false, refusal);
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
