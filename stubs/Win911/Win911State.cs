// Stands in for a WIN-911 system's state: the overall status its status module reports, whether
// its Dispatcher module reports a met failure condition, and whether its dispatcher is active.
using Microsoft.Extensions.Configuration;
using TELTATRA.Status.Contracts;

namespace Win911.Stub
{
    public class Win911State
    {
        public Win911State(IConfiguration configuration)
        {
            Host = configuration["Host"] ?? "localhost";
            Port = configuration.GetValue("Port", 5101);
            Status = configuration.GetValue("Status", OverallStatus.Healthy);
            FailureConditionMet = configuration.GetValue("FailureConditionMet", false);
            Active = configuration.GetValue("Active", false);
            Interval = TimeSpan.FromSeconds(configuration.GetValue("IntervalSeconds", 5.0));
        }

        /// <summary>
        /// The machine name the navigation service gives for the modules.
        /// </summary>
        public string Host { get; }

        public int Port { get; }

        public OverallStatus Status { get; }

        public bool FailureConditionMet { get; }

        /// <summary>
        /// Changed by the dispatcher's FailoverSetActive and FailoverSetStandby.
        /// </summary>
        public volatile bool Active;

        /// <summary>
        /// How many failover licence checks the dispatcher has refused, that is every one asked.
        /// </summary>
        public int RefusedLicenseChecks;

        /// <summary>
        /// How often the live feeds repeat the state.
        /// </summary>
        public TimeSpan Interval { get; }
    }
}
