// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using TorbeTix.Cloud.Crypto;
using TorbeTix.Cloud.ServiceBus.Common.Compression;
using TorbeTix.Cloud.ServiceBus.Common.Serialization;

namespace TorbeTix.Cloud.ServiceBus.Common
{
    /// <summary>
    /// Turns data into a queue message body and back: serialise, compress, encrypt with the
    /// queue key. Each instance holds its own key.
    /// </summary>
    public interface IMessagePack
    {
        void UpdateKey(byte[] key);
        byte[] Pack<T>(T data);
        T Unpack<T>(byte[] body);
    }

    public class MessagePack : IMessagePack
    {
        private readonly IMessageSerializer _serializer;
        private readonly IMessageCompressor _compressor;
        private readonly IMessageEncryption _encryption;
        private volatile byte[] _key;

        public MessagePack(IMessageSerializer serializer, IMessageCompressor compressor, IMessageEncryption encryption)
        {
            _serializer = serializer;
            _compressor = compressor;
            _encryption = encryption;
        }

        public void UpdateKey(byte[] key) => _key = key;

        public byte[] Pack<T>(T data) =>
            _encryption.Encrypt(_compressor.Compress(_serializer.Serialize(data)), Key);

        public T Unpack<T>(byte[] body) =>
            _serializer.Deserialize<T>(_compressor.Decompress(_encryption.Decrypt(body, Key)));

        private byte[] Key => _key ?? throw new InvalidOperationException("No encryption key is set.");
    }
}
