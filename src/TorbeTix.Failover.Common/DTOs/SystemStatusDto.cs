/*
 * Holds the health and activity status of one system, its host, and when each status last changed.
 * FailoverStateDto holds one of these for each system.
 */
using System;
using System.Runtime.Serialization;
using TorbeTix.Failover.Common.Enums;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class SystemStatusDto
{
	[DataMember(Order = 1)]
	public HealthStatus HealthStatus { get; set; }
	
	[DataMember(Order = 2)]
	public ActivityStatus ActivityStatus { get; set; }
	
	[DataMember(Order = 3)]
	public string Host { get; set; }
	
	[DataMember(Order = 4)]
	public DateTime LastHealthStatusChangeTime { get; set; }
	
	[DataMember(Order = 5)]
	public DateTime LastActivityStatusChangeTime { get; set; }
}
