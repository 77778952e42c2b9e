namespace TELTATRA.BusinessCore.Interfaces
{
    /// <summary>
    /// Typed access to settings by key.
    /// </summary>
    public interface IBaseSettings
    {
        /// <summary>
        /// The value under <paramref name="key"/>, or <paramref name="defaultValue"/> when it is
        /// missing or cannot be read as <typeparamref name="T"/>.
        /// </summary>
        T TryGetValue<T>(string key, T defaultValue);
    }
}
