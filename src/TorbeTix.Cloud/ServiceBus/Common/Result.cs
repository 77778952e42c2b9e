// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Runtime.Serialization;

namespace TorbeTix.Cloud.ServiceBus.Common
{
    public enum ResultType
    {
        Succeeded = 0,
        NotFound = 1,
        Failed = 2,
    }

    /// <summary>
    /// The outcome of a Service Bus operation. Reason and Error travel over gRPC; the exception
    /// stays on the side where it happened.
    /// </summary>
    [DataContract]
    public class Result
    {
        public Result()
        {
        }

        public Result(ResultType reason, string error = null, Exception exception = null)
        {
            Reason = reason;
            Error = error;
            Exception = exception;
        }

        /// <summary>
        /// Copies the outcome of another result, whatever its data type.
        /// </summary>
        public Result(Result other)
        {
            Reason = other.Reason;
            Error = other.Error;
            Exception = other.Exception;
        }

        [DataMember(Order = 1)]
        public ResultType Reason { get; set; }

        [DataMember(Order = 2)]
        public string Error { get; set; }

        [IgnoreDataMember]
        public Exception Exception { get; set; }

        [IgnoreDataMember]
        public bool IsSucceeded => Reason == ResultType.Succeeded;
    }

    /// <summary>
    /// A <see cref="Result"/> with data on success.
    /// </summary>
    public class Result<T> : Result
    {
        public Result(ResultType reason, string error) : base(reason, error)
        {
        }

        public Result(T data, ResultType reason) : base(reason)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
