namespace TELTATRA.BusinessCore.Discovery
{
    /// <summary>
    /// The port-mismatch policy that takes no action: an invoker given it keeps calling the
    /// endpoint it was handed.
    /// </summary>
    public class NoActionPortMismatch
    {
    }
}
