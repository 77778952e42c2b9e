namespace TorbeTix.EdgeGateway.Common.Logger
{
    /// <summary>
    /// The one logger: both the TELTATRA and the Microsoft.Extensions.Logging logger.
    /// </summary>
    public interface IServiceLogger : TELTATRA.BusinessCore.Interfaces.ILogger, Microsoft.Extensions.Logging.ILogger
    {
        void AddToRedactedList(string redactedItem);
        void RemoveFromRedactedList(string redactedItem);
    }
}
