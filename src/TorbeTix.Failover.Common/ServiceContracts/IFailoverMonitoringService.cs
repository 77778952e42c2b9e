/*
 * Service contract for monitoring: a streamed sequence of FailoverStateDto snapshots, plus a
 * single license-status query.
 */
using TorbeTix.Failover.Common.DTOs;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TorbeTix.Failover.Common.ServiceContracts;

[ServiceContract]
public interface IFailoverMonitoringService
{
    /// <summary>
    /// In an async-iterator implementation, EnumeratorCancellation passes a token given through
    /// WithCancellation on the returned sequence into this parameter.
    /// </summary>
    [OperationContract]
    IAsyncEnumerable<FailoverStateDto> GetFailoverStateStream([EnumeratorCancellation] CancellationToken cancellationToken = default);
    
    [OperationContract]
    ValueTask<LicenseStatusDto> GetLicenseStatusAsync();
}
