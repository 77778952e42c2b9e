/*
 * Service contract for manual control: it activates or deactivates the system named in the
 * request. Each call reports its outcome as a GenericResult.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.Common.ServiceContracts;

[ServiceContract]
public interface IFailoverControlService
{
    [OperationContract]
    ValueTask<GenericResult> ActivateSystemAsync(ManualControlRequestDto request);
    
    [OperationContract]
    ValueTask<GenericResult> DeactivateSystemAsync(ManualControlRequestDto request);
}
