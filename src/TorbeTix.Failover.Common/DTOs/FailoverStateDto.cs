/*
 * A snapshot of both systems' status plus the automatic-failover switch, sent as each item of the
 * monitoring state stream.
 */
using System.Runtime.Serialization;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class FailoverStateDto
{
	[DataMember(Order = 1)]
	public SystemStatusDto PrimarySystemStatus { get; set; }
	
	[DataMember(Order = 2)]
	public SystemStatusDto SecondarySystemStatus { get; set; }
	
	[DataMember(Order = 3)]
	public bool IsAutomaticFailoverEnabled { get; set; }
}
