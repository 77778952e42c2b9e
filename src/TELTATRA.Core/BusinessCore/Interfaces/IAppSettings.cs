using Microsoft.Extensions.Configuration;

namespace TELTATRA.BusinessCore.Interfaces
{
    /// <summary>
    /// The application's settings, read from its configuration.
    /// </summary>
    public interface IAppSettings : IBaseSettings
    {
        IConfiguration Configuration { get; }
    }
}
