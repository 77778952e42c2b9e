// Stands in for CSLA .NET's Csla.PropertyInfo<T>: the key under which a business object keeps
// one property's value.
namespace Csla
{
    public class PropertyInfo<T>
    {
        public PropertyInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
