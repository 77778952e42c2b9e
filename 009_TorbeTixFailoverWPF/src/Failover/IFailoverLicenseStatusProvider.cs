using System.Threading.Tasks;
using TorbeTix.Failover.WPF.Settings;

namespace TorbeTix.Failover.WPF.Failover
{
    /// <summary>
    /// Licensing tuple: Item1 is the primary, Item2 the secondary.
    /// </summary>
    public interface IFailoverLicenseStatusProvider
    {
        Task<(bool, bool)> LatestLicenseStatus { get; }

        Task<(bool, bool)> GetLicenseStatus(IFailoverSettings failoverSettingsModel);
    }
}
