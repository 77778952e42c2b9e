// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
namespace TorbeTix.Cloud.ServiceBus.Common.Http
{
    /// <summary>
    /// Registered with DI by the edge gateway; no caller uses a member of it.
    /// </summary>
    public interface IHttpMessageConverter
    {
    }

    public class HttpMessageConverter : IHttpMessageConverter
    {
    }
}
