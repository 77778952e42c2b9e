// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System.Security.Cryptography;

namespace TorbeTix.Cloud.Crypto
{
    public interface IHash
    {
        byte[] ComputeHash(byte[] data);
    }

    /// <summary>
    /// SHA-256.
    /// </summary>
    public class Hash : IHash
    {
        public byte[] ComputeHash(byte[] data) => SHA256.HashData(data);
    }
}
