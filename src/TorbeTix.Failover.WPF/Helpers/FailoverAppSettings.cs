/*
 * Holds the window title, the default machine name and port, and the configuration key names for
 * them.
 */
namespace TorbeTix.Failover.WPF.Helpers
{
    internal class FailoverAppSettings
    {
        public const string AppTitle = "WIN-911 Failover";
        public const int DefaultPort = 4018;
        public const string DefaultMachineName = "localhost";
        public const string PortKey = "Port";
        public const string MachineNameKey = "MachineName";
    }
}
