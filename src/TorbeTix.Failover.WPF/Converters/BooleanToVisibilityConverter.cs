using System;
using System.Globalization;
using System.Windows;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts a Boolean value to the visibility state, flipping the visibility logic if any parameter is passed to the converter.
/// </summary>
public class BooleanToVisibilityConverter : BaseValueConverter<BooleanToVisibilityConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var convertedValue = value as bool?;

        // Any non-null parameter inverts the result, and its value is never read. A null or
        // non-bool value gives Hidden in both modes.
        return parameter == null
            ? convertedValue is true
                ? Visibility.Visible
                : Visibility.Hidden
            : convertedValue is false
                ? Visibility.Visible
                : Visibility.Hidden;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
