/*
 * Exports this resource dictionary under the ResourceDictionary contract for composition.
 */
using System.Composition;
using System.Windows;

namespace TorbeTix.Failover.WPF.Resources
{
    [Export(typeof(ResourceDictionary))]
    public class ControlCenterResourceDictionary : ResourceDictionary
    {
    }
}
