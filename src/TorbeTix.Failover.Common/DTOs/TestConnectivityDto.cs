/*
 * Holds host and port pairs for both systems and is passed to TestConnectivityAsync. It mirrors
 * the host and port members of FailoverConfigurationDto.
 */
using System.Runtime.Serialization;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class TestConnectivityDto
{
    [DataMember(Order = 1)]
    public string PrimaryHost { get; set; }
    
    [DataMember(Order = 2)]
    public int PrimaryPort { get; set; }
    
    [DataMember(Order = 3)]
    public string SecondaryHost { get; set; }
    
    [DataMember(Order = 4)]
    public int SecondaryPort { get; set; }
}
