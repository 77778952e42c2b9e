/*
 * Holds the failover settings as plain properties; FailoverSettingsModel deserialises this type
 * from its JSON file and serialises a fresh copy of it on each save.
 */
using System.Text.Json.Serialization;

namespace TorbeTix.Failover.Runtime.Settings
{
    /// <summary>
    /// A plain set of failover settings, as saved in the settings file.
    /// </summary>
    public class FailoverSettings : IFailoverSettings
    {
        public string PrimarySystemHost { get; set; }
        public int PrimarySystemPort { get; set; }
        public string SecondarySystemHost { get; set; }
        public int SecondarySystemPort { get; set; }
        public bool IsAutomaticFailoverEnabled { get; set; }
        public int ActivateSecondaryMinutesThreshold { get; set; }
        public int DeactivateSecondaryMinutesThreshold { get; set; }
        public bool IsSendMessageToCannedRoleEnabled { get; set; }
        public string ActivationMessage { get; set; }
        public string DeactivationMessage { get; set; }

        /// <summary>
        /// This value is derived, so it is kept out of the JSON. It is true only when both hosts
        /// are null, empty or whitespace, so setting either host alone makes it false.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(PrimarySystemHost) && string.IsNullOrWhiteSpace(SecondarySystemHost);
    }
}
