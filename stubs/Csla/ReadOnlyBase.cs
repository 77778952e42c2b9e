// Stands in for CSLA .NET's Csla.ReadOnlyBase<T>: the property store behind RegisterProperty,
// ReadProperty and LoadProperty.

namespace Csla
{
    [Serializable]
    public abstract class ReadOnlyBase<T> where T : ReadOnlyBase<T>
    {
        [NonSerialized]
        private Dictionary<string, object> _fields;

        protected static PropertyInfo<P> RegisterProperty<P>(string propertyName) => new PropertyInfo<P>(propertyName);

        /// <summary>
        /// The loaded value, or default(P) when none has been loaded.
        /// </summary>
        protected P ReadProperty<P>(PropertyInfo<P> propertyInfo) =>
            _fields != null && _fields.TryGetValue(propertyInfo.Name, out var value) ? (P)value : default;

        /// <summary>
        /// Sets the value without rules or change tracking.
        /// </summary>
        protected void LoadProperty<P>(PropertyInfo<P> propertyInfo, P value)
        {
            _fields ??= new Dictionary<string, object>();
            _fields[propertyInfo.Name] = value;
        }
    }
}
