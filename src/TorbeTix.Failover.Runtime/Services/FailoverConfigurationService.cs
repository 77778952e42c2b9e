/*
 * Maps the failover settings to and from the configuration DTO of the configuration service
 * contract. Reading copies the ten current values from the settings model. Saving builds a
 * FailoverSettings from the DTO, hands it to the model's Save and logs the new primary and
 * secondary endpoints. It then reports success, or, if anything throws, a failed result carrying
 * the exception message. Both methods finish synchronously and wrap their result in a ValueTask.
 */
using System;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TorbeTix.Failover.Common.ServiceContracts;
using TorbeTix.Failover.Runtime.Settings;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.Runtime.Services
{
    /// <summary>
    /// Reads and saves the failover settings; saving rebuilds the monitoring through OnUpdate.
    /// </summary>
    public class FailoverConfigurationService : IFailoverConfigurationService
    {
        private readonly IFailoverSettingsModel _settings;
        private readonly ILogger _logger;

        public FailoverConfigurationService(IFailoverSettingsModel settings, ILogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Reads each value from the settings model at call time; nothing is cached in this
        /// service.
        /// </summary>
        public ValueTask<FailoverConfigurationDto> GetConfigurationAsync()
        {
            return new ValueTask<FailoverConfigurationDto>(new FailoverConfigurationDto
            {
                PrimarySystemHost = _settings.PrimarySystemHost,
                PrimarySystemPort = _settings.PrimarySystemPort,
                SecondarySystemHost = _settings.SecondarySystemHost,
                SecondarySystemPort = _settings.SecondarySystemPort,
                IsAutomaticFailoverEnabled = _settings.IsAutomaticFailoverEnabled,
                ActivateSecondaryMinutesThreshold = _settings.ActivateSecondaryMinutesThreshold,
                DeactivateSecondaryMinutesThreshold = _settings.DeactivateSecondaryMinutesThreshold,
                IsSendMessageToCannedRoleEnabled = _settings.IsSendMessageToCannedRoleEnabled,
                ActivationMessage = _settings.ActivationMessage,
                DeactivationMessage = _settings.DeactivationMessage
            });
        }

        /// <summary>
        /// The DTO is passed on without checks. Any exception from Save or from the logging after
        /// it is caught, logged, and returned as a failed result instead of reaching the caller.
        /// </summary>
        public ValueTask<GenericResult> SaveConfigurationAsync(FailoverConfigurationDto configuration)
        {
            try
            {
                _settings.Save(new FailoverSettings
                {
                    PrimarySystemHost = configuration.PrimarySystemHost,
                    PrimarySystemPort = configuration.PrimarySystemPort,
                    SecondarySystemHost = configuration.SecondarySystemHost,
                    SecondarySystemPort = configuration.SecondarySystemPort,
                    IsAutomaticFailoverEnabled = configuration.IsAutomaticFailoverEnabled,
                    ActivateSecondaryMinutesThreshold = configuration.ActivateSecondaryMinutesThreshold,
                    DeactivateSecondaryMinutesThreshold = configuration.DeactivateSecondaryMinutesThreshold,
                    IsSendMessageToCannedRoleEnabled = configuration.IsSendMessageToCannedRoleEnabled,
                    ActivationMessage = configuration.ActivationMessage,
                    DeactivationMessage = configuration.DeactivationMessage
                });
                // Logged only after Save returns without throwing, so the entry marks a completed
                // save.
                _logger.Log(LogType.INFO, 0, $"Failover configuration saved: primary {configuration.PrimarySystemHost}:{configuration.PrimarySystemPort}, secondary {configuration.SecondarySystemHost}:{configuration.SecondarySystemPort}");
                return new ValueTask<GenericResult>(new GenericResult(true));
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, 0, "Unable to save the failover configuration");
                // The client gets only the exception text in the result, while the full exception
                // goes to the log.
                return new ValueTask<GenericResult>(new GenericResult(false, $"Unable to save the failover configuration: {ex.Message}"));
            }
        }
    }
}
