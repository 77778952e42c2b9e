/*
 * Service contract that tests connectivity to both given endpoints and returns a result for each
 * system plus an overall result.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using TorbeTix.Failover.Common.DTOs;

namespace TorbeTix.Failover.Common.ServiceContracts;

[ServiceContract]
public interface IFailoverTestService
{
    [OperationContract]
    ValueTask<TestConnectivityResultDto> TestConnectivityAsync(TestConnectivityDto request);
}
