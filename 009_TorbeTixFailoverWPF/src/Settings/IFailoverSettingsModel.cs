using System;

namespace TorbeTix.Failover.WPF.Settings
{
    /// <summary>
    /// Current failover settings that raise OnUpdate when they change.
    /// </summary>
    public interface IFailoverSettingsModel : IFailoverSettings
    {
        event Action<IFailoverSettings> OnUpdate;
        void Save(IFailoverSettings settings);
    }
}
