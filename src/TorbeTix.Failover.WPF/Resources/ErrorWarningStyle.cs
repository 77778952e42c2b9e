/*
 * Picks a style for items that may show an error, a warning or nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorbeTix.Failover.WPF.Resources
{
    public class ErrorWarningStyle : StyleSelector
    {
        /// <summary>
        /// Neither the item nor the container is consulted, so every item gets NormalStyle.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            return NormalStyle;
        }

        public Style ErrorStyle { get; set; }

        public Style WarningStyle { get; set; }

        public Style NormalStyle { get; set; }
    }
}
