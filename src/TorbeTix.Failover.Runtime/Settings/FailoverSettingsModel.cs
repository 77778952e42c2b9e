using System;
using System.IO;
using System.Text.Json;

namespace TorbeTix.Failover.Runtime.Settings
{
    /// <summary>
    /// The runtime's current failover settings, kept in a JSON file: read when made (a missing
    /// file gives empty settings), written by <see cref="Save"/>, which then raises OnUpdate.
    /// </summary>
    public class FailoverSettingsModel : FailoverSettings, IFailoverSettingsModel
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private readonly object _sync = new();
        private readonly string _path;

        public FailoverSettingsModel(string path)
        {
            _path = path;
            if (File.Exists(path))
                this.CopyFieldsFrom(JsonSerializer.Deserialize<FailoverSettings>(File.ReadAllText(path), JsonOptions));
        }

        public event Action<IFailoverSettings> OnUpdate;

        /// <summary>
        /// Raises OnUpdate with the current settings without writing them, as at start.
        /// </summary>
        public void RaiseUpdate() => OnUpdate?.Invoke(this);

        public void Save(IFailoverSettings settings)
        {
            lock (_sync)
            {
                var saved = new FailoverSettings();
                saved.CopyFieldsFrom(settings);
                File.WriteAllText(_path, JsonSerializer.Serialize(saved, JsonOptions));
                this.CopyFieldsFrom(saved);
            }

            OnUpdate?.Invoke(this);
        }
    }
}
