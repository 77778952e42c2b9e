// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Security.Cryptography;

namespace TorbeTix.Cloud.Crypto
{
    public interface IMessageEncryption
    {
        byte[] Encrypt(byte[] data, byte[] key);

        /// <summary>
        /// Throws <see cref="CryptographicException"/> when the data was not encrypted with this key
        /// or has been altered.
        /// </summary>
        byte[] Decrypt(byte[] data, byte[] key);
    }

    /// <summary>
    /// AES-GCM with a 256-bit key hashed from the queue key. Output: nonce (12) | tag (16) | cipher.
    /// </summary>
    public class AuthenticatedEncryption : IMessageEncryption
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private readonly IHash _hash;

        public AuthenticatedEncryption(IHash hash)
        {
            _hash = hash;
        }

        public byte[] Encrypt(byte[] data, byte[] key)
        {
            var output = new byte[NonceSize + TagSize + data.Length];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(_hash.ComputeHash(key), TagSize);
            aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
            return output;
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            if (data == null || data.Length < NonceSize + TagSize)
                throw new CryptographicException("The message is too short to have been encrypted.");

            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_hash.ComputeHash(key), TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
    }
}
