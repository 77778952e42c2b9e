namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    /// <summary>
    /// The kind of an item on a site's receive stream; the numbers are on the wire.
    /// </summary>
    public enum MessageResponseType
    {
        Ping = 0,
        NewMessage = 1,
        Error = 2,
        ConnectionResumed = 3,
        NotFound = 4
    }
}
