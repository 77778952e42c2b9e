/*
 * Protobuf contract describing a Service Bus error by its source, namespace, entity path,
 * identifier and message.
 */
using Azure.Messaging.ServiceBus;
using ProtoBuf;

namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    [ProtoContract]
    public class StartError
    {
        [ProtoMember(1)]
        public ServiceBusErrorSource ServiceBusErrorSource { get; set; }
        [ProtoMember(2)]
        public string FullyQualifiedNamespace { get; set; }
        [ProtoMember(3)]
        public string EntityPath { get; set; }
        [ProtoMember(4)]
        public string ErrorMessage { get; set; }
        [ProtoMember(5)]
        public string Identifier { get; set; }

        /// <summary>
        /// Writes one labelled line per member, separated by \n rather than Environment.NewLine;
        /// null members print as empty text after their labels.
        /// </summary>
        public override string ToString()
        {
            return $"ServiceBusErrorSource: {ServiceBusErrorSource}\nFullyQualifiedNamespace: {FullyQualifiedNamespace}\nEntityPath: {EntityPath}\nIdentifier: {Identifier}\nErrorMessage: {ErrorMessage}";
        }
    }
}
