using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using ProtoBuf.Grpc;
using TELTATRA.BusinessCore.MessageData;

namespace TELTATRA.Dispatcher.Contracts
{
    /// <summary>
    /// The dispatcher module's failover view: its licence for failover and a live feed of whether
    /// it is the active system (Result true) or on standby.
    /// </summary>
    [ServiceContract]
    public interface IStandbyActivateObserver
    {
        [OperationContract]
        Task<GenericResult<bool>> CheckFailoverLicense();

        [OperationContract]
        IAsyncEnumerable<GenericResult<bool>> GetLiveStatus(CallContext context = default);
    }
}
