namespace TorbeTix.EdgeGateway.Common.Enumerations
{
    /// <summary>
    /// The HTTP method of a forwarded call; the numbers are on the wire.
    /// </summary>
    public enum HttpVerbType
    {
        Get = 0,
        Post = 1,
        Put = 2,
        Delete = 3
    }
}
