namespace TorbeTix.EdgeGateway.Common.Dto.QueueService
{
    /// <summary>
    /// The outcome of a ping; the numbers are on the wire.
    /// </summary>
    public enum PingResponseType
    {
        NotFound = 0,
        Replied = 1,
        CannotReach = 2
    }
}
