namespace TELTATRA.BusinessCore.Interfaces
{
    /// <summary>
    /// Cryptographic helpers; the parts only register it with DI and call none of its members.
    /// </summary>
    public interface ICryptoHelper
    {
    }
}
