using System.Runtime.Serialization;

namespace TELTATRA.BusinessCore.MessageData
{
    /// <summary>
    /// The outcome of an operation: whether it succeeded and, when it did not, why. It travels
    /// over gRPC (protobuf-net reads the data contract) and as JSON.
    /// </summary>
    [DataContract]
    public class GenericResult
    {
        public GenericResult()
        {
        }

        public GenericResult(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public GenericResult(bool succeeded, string error)
        {
            Succeeded = succeeded;
            Error = error;
        }

        /// <summary>
        /// Copies the outcome of another result, whatever its value type.
        /// </summary>
        public GenericResult(GenericResult other)
        {
            Succeeded = other.Succeeded;
            Error = other.Error;
        }

        [DataMember(Order = 1)]
        public bool Succeeded { get; set; }

        [DataMember(Order = 2)]
        public string Error { get; set; }
    }

    /// <summary>
    /// A <see cref="GenericResult"/> that carries a value on success.
    /// </summary>
    [DataContract]
    public class GenericResult<T> : GenericResult
    {
        public GenericResult()
        {
        }

        public GenericResult(bool succeeded) : base(succeeded)
        {
        }

        public GenericResult(bool succeeded, string error) : base(succeeded, error)
        {
        }

        public GenericResult(T result) : base(true)
        {
            Result = result;
        }

        public GenericResult(GenericResult other) : base(other)
        {
        }

        [DataMember(Order = 3)]
        public T Result { get; set; }

        // protobuf-net writes only the members a contract type declares itself, so the outcome
        // is declared here again under the base type's field numbers.
        [DataMember(Order = 1)]
        private bool SucceededField { get => Succeeded; set => Succeeded = value; }

        [DataMember(Order = 2)]
        private string ErrorField { get => Error; set => Error = value; }
    }
}
