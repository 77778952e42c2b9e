/*
 * Copies ten failover settings from one IFailoverSettings onto another, overwriting the target's
 * hosts, ports, thresholds, flags and messages.
 */
namespace TorbeTix.Failover.Runtime.Settings
{
    public static class FailoverSettingsExtensions
    {
        public static void CopyFieldsFrom(this IFailoverSettings settings, IFailoverSettings other)
        {
            // These are plain assignments, so afterwards both objects refer to the same host and
            // message strings. A null settings or other throws at this first access.
            settings.PrimarySystemHost = other.PrimarySystemHost;
            settings.PrimarySystemPort = other.PrimarySystemPort;
            settings.SecondarySystemHost = other.SecondarySystemHost;
            settings.SecondarySystemPort = other.SecondarySystemPort;
            settings.IsAutomaticFailoverEnabled = other.IsAutomaticFailoverEnabled;
            settings.ActivateSecondaryMinutesThreshold = other.ActivateSecondaryMinutesThreshold;
            settings.DeactivateSecondaryMinutesThreshold = other.DeactivateSecondaryMinutesThreshold;
            settings.IsSendMessageToCannedRoleEnabled = other.IsSendMessageToCannedRoleEnabled;
            settings.ActivationMessage = other.ActivationMessage;
            settings.DeactivationMessage = other.DeactivationMessage;
        }
    }
}
