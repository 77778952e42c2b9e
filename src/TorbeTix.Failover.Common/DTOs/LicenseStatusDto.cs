/*
 * Reports whether the primary and the secondary system are each licensed, as returned by
 * GetLicenseStatusAsync.
 */
using System.Runtime.Serialization;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class LicenseStatusDto
{
    [DataMember(Order = 1)]
    public bool IsPrimaryLicensed { get; set; }
    
    [DataMember(Order = 2)]
    public bool IsSecondaryLicensed { get; set; }
}
