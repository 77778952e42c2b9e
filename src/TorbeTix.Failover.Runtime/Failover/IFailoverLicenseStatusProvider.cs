/*
 * Reports whether failover is licensed on each system as a pair, with the primary result first and
 * the secondary result second.
 */
using System.Threading.Tasks;
using TorbeTix.Failover.Runtime.Settings;

namespace TorbeTix.Failover.Runtime.Failover
{
    public interface IFailoverLicenseStatusProvider
    {
        Task<(bool, bool)> LatestLicenseStatus { get; }

        Task<(bool, bool)> GetLicenseStatus(IFailoverSettings failoverSettingsModel);
    }
}
