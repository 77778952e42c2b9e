// Stands in for CSLA .NET's Csla.Core.MobileList<T>: a list that travels with its business object.
namespace Csla.Core
{
    [Serializable]
    public class MobileList<T> : List<T>
    {
        public MobileList()
        {
        }

        public MobileList(IEnumerable<T> items) : base(items)
        {
        }
    }
}
