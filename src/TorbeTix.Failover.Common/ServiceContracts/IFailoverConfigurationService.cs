/*
 * Service contract for reading the failover configuration and saving it. Saving reports its
 * outcome as a GenericResult and does not return the stored configuration.
 */
using TorbeTix.Failover.Common.DTOs;
using System.ServiceModel;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.Common.ServiceContracts;

[ServiceContract]
public interface IFailoverConfigurationService
{
    [OperationContract]
    ValueTask<FailoverConfigurationDto> GetConfigurationAsync();
    
    [OperationContract]
    ValueTask<GenericResult> SaveConfigurationAsync(FailoverConfigurationDto configuration);
}
