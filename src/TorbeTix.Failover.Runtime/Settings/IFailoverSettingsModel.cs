/*
 * Failover settings that can also be saved, with an OnUpdate event that passes new settings to
 * listeners.
 */
using System;

namespace TorbeTix.Failover.Runtime.Settings
{
    public interface IFailoverSettingsModel : IFailoverSettings
    {
        event Action<IFailoverSettings> OnUpdate;
        void Save(IFailoverSettings settings);
    }
}
