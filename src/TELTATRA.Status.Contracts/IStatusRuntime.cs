/*
 * Declares the gRPC service contract for module health, with calls to list statuses, check for a
 * fault, signal a configuration change and stream live status.
 */
using ProtoBuf.Grpc;

using System.ServiceModel;

using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.Status.Contracts;

[ServiceContract]
public interface IStatusRuntime
{
    [OperationContract]
    Task NotifyConfigurationChanged();

    [OperationContract]
    Task<List<OverallModuleStatusDto>> GetStatus();

    [OperationContract]
    Task<GenericResult> IsSystemFaulted();

    /// <summary>
    /// The CallContext carries the call's cancellation and metadata while the stream runs.
    /// </summary>
    [OperationContract]
    IAsyncEnumerable<GenericResult<OverallStatus>> GetLiveStatus(CallContext context = default);

}
