using TELTATRA.BusinessCore.Interfaces;

namespace TELTATRA.BusinessCore.Helpers
{
    /// <summary>
    /// Registered with DI by the edge gateway; no caller uses a member of it.
    /// </summary>
    public class CryptoHelper : ICryptoHelper
    {
    }
}
