/*
 * Maps a boolean to the opposite visibility: true collapses the element and false shows it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorbeTix.Failover.WPF.Settings
{
    public class NotBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return(b ? Visibility.Collapsed : Visibility.Visible);
            }
            // Values that are not bool, null included, leave the element visible.
            return(Visibility.Visible);
        }

        /// <summary>
        /// Binding back is unsupported, so the converter only suits one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
