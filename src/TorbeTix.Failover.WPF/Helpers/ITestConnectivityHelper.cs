/*
 * Tests whether a machine answers on a given port, returning a GenericResult, and launches the
 * SCU.
 */
using System.Threading.Tasks;
using TELTATRA.BusinessCore.MessageData;

namespace TorbeTix.Failover.WPF.Helpers
{
    public interface ITestConnectivityHelper
    {
        Task<GenericResult> TestConnectivity(string machineName, int port);
        void LaunchSCU();
    }
}
