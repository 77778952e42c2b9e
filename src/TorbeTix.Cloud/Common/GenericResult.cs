// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System.Runtime.Serialization;

namespace TorbeTix.Cloud.Common
{
    /// <summary>
    /// The outcome of a cloud or gateway call. It travels over gRPC (data contract) and is read
    /// from the cloud's JSON answers, so it has a parameterless constructor and settable members.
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

        public GenericResult(bool succeeded, string error) : base(succeeded, error)
        {
        }

        public GenericResult(T result) : base(true)
        {
            Result = result;
        }

        [DataMember(Order = 3)]
        public T Result { get; set; }
    }
}
