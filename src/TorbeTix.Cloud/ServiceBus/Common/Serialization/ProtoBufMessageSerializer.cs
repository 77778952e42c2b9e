// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System.IO;
using ProtoBuf;

namespace TorbeTix.Cloud.ServiceBus.Common.Serialization
{
    public interface IMessageSerializer
    {
        byte[] Serialize<T>(T data);
        T Deserialize<T>(byte[] data);
    }

    /// <summary>
    /// protobuf-net; the data types are data or proto contracts.
    /// </summary>
    public class ProtoBufMessageSerializer : IMessageSerializer
    {
        public byte[] Serialize<T>(T data)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, data);
            return stream.ToArray();
        }

        public T Deserialize<T>(byte[] data)
        {
            using var stream = new MemoryStream(data);
            return Serializer.Deserialize<T>(stream);
        }
    }
}
