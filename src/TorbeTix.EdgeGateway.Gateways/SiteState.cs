namespace TorbeTix.EdgeGateway.Gateways;

/// <summary>
/// Whether a site has a receive stream open, which stream, and when this state was made.
/// </summary>
public class SiteState
{
    public SiteState(bool isConnected, Guid streamingId)
    {
        IsConnected = isConnected;
        StreamingId = streamingId;
        TimeStamp = DateTime.UtcNow;
    }

    public bool IsConnected { get; }
    public Guid StreamingId { get; }
    public DateTime TimeStamp { get; }
}
