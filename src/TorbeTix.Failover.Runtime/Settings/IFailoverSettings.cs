namespace TorbeTix.Failover.Runtime.Settings
{
    /// <summary>
    /// The failover configuration: the two systems, the automatic failover rules and the messages
    /// sent on a switch. Thresholds are in minutes.
    /// </summary>
    public interface IFailoverSettings
    {
        string PrimarySystemHost { get; set; }
        int PrimarySystemPort { get; set; }
        string SecondarySystemHost { get; set; }
        int SecondarySystemPort { get; set; }
        bool IsAutomaticFailoverEnabled { get; set; }
        int ActivateSecondaryMinutesThreshold { get; set; }
        int DeactivateSecondaryMinutesThreshold { get; set; }
        bool IsSendMessageToCannedRoleEnabled { get; set; }
        string ActivationMessage { get; set; }
        string DeactivationMessage { get; set; }

        /// <summary>
        /// True while no system is configured.
        /// </summary>
        bool IsEmpty { get; }
    }
}
