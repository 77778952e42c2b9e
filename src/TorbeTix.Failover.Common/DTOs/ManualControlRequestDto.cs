/*
 * Names the one system that a manual activate or deactivate call targets.
 */
using System.Runtime.Serialization;
using TorbeTix.Failover.Common.Enums;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class ManualControlRequestDto
{
    [DataMember(Order = 1)]
    public SystemType TargetSystem { get; set; }
}
