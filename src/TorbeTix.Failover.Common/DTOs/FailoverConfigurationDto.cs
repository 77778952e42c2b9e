/*
 * Carries the failover settings as a data contract: host and port for each of the two systems, the
 * automatic-failover switch, two integer thresholds, and two messages with the flag that enables
 * sending them. IFailoverConfigurationService returns it and also accepts it for saving.
 */
using System.Runtime.Serialization;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class FailoverConfigurationDto
{
    /// <summary>
    /// The Order values set each member's place in the serialized form, so both peers must use the
    /// same numbering.
    /// </summary>
    [DataMember(Order = 1)]
    public string PrimarySystemHost { get; set; }
    
    [DataMember(Order = 2)]
    public int PrimarySystemPort { get; set; }
    
    [DataMember(Order = 3)]
    public string SecondarySystemHost { get; set; }
    
    [DataMember(Order = 4)]
    public int SecondarySystemPort { get; set; }
    
    [DataMember(Order = 5)]
    public bool IsAutomaticFailoverEnabled { get; set; }
    
    [DataMember(Order = 6)]
    public int ActivateSecondaryMinutesThreshold { get; set; }
    
    [DataMember(Order = 7)]
    public int DeactivateSecondaryMinutesThreshold { get; set; }
    
    [DataMember(Order = 8)]
    public bool IsSendMessageToCannedRoleEnabled { get; set; }
    
    [DataMember(Order = 9)]
    public string ActivationMessage { get; set; }
    
    [DataMember(Order = 10)]
    public string DeactivationMessage { get; set; }
}
