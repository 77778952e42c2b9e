// Stands in for Telerik UI for WPF's RadButton and RadPathButton: plain WPF buttons.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadPathButton : RadButton
    {
    }
}
