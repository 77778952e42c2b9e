/*
 * The result of a connectivity test: a success flag and error text for each system, plus an
 * overall flag. This type does not derive OverallSuccess; whoever fills the result sets it.
 */
using System.Runtime.Serialization;

namespace TorbeTix.Failover.Common.DTOs;

[DataContract]
public class TestConnectivityResultDto
{
    [DataMember(Order = 1)]
    public bool PrimarySuccess { get; set; }
    
    [DataMember(Order = 2)]
    public string PrimaryError { get; set; }
    
    [DataMember(Order = 3)]
    public bool SecondarySuccess { get; set; }
    
    [DataMember(Order = 4)]
    public string SecondaryError { get; set; }
    
    [DataMember(Order = 5)]
    public bool OverallSuccess { get; set; }
}
