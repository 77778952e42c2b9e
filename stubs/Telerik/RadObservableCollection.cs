// Stands in for Telerik UI for WPF's RadObservableCollection (Telerik.Windows.Data).
using System.Collections.ObjectModel;

namespace Telerik.Windows.Data
{
    public class RadObservableCollection<T> : ObservableCollection<T>
    {
    }
}
