/*
 * Adds a public parameterless constructor over the string resources and backs the dictionary's
 * XAML.
 */
using System.Windows;

namespace TorbeTix.Failover.WPF.Resources;

public class FailoverStringResourceWrapper : FailoverStringResources
{
    public FailoverStringResourceWrapper()
    {
    }
}

public partial class FailoverResourceDictionary : ResourceDictionary
{
}
