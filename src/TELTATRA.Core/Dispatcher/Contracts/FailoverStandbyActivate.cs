/*
 * Defines the code-first gRPC contract that switches the dispatcher between active and standby,
 * with one request type for each direction. The DataMember orders fix the protobuf field numbers,
 * so changing them breaks the wire format with peers.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;

namespace TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate
{
    /// <summary>
    /// Switches the dispatcher module between active and standby.
    /// </summary>
    [ServiceContract]
    public interface IFailoverStandbyActivate
    {
        [OperationContract]
        Task FailoverSetActive(FailoverActiveRequest request);

        [OperationContract]
        Task FailoverSetStandby(FailoverStandbyRequest request);
    }

    /// <summary>
    /// This request differs from the standby one only by Reset. Reset takes field 2, which moves
    /// ShouldSendMessage and Message to fields 3 and 4.
    /// </summary>
    [DataContract]
    public class FailoverActiveRequest
    {
        [DataMember(Order = 1)]
        public bool IsPrimary { get; set; }

        [DataMember(Order = 2)]
        public bool Reset { get; set; }

        [DataMember(Order = 3)]
        public bool ShouldSendMessage { get; set; }

        [DataMember(Order = 4)]
        public string Message { get; set; }
    }

    /// <summary>
    /// These field numbers are independent of FailoverActiveRequest: ShouldSendMessage is 2 here
    /// but 3 there.
    /// </summary>
    [DataContract]
    public class FailoverStandbyRequest
    {
        [DataMember(Order = 1)]
        public bool IsPrimary { get; set; }

        [DataMember(Order = 2)]
        public bool ShouldSendMessage { get; set; }

        [DataMember(Order = 3)]
        public string Message { get; set; }
    }
}
