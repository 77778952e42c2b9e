/*
 * Shows an element only for the activity status named in the converter parameter. For example,
 * parameter "Standby" with value Standby gives Visible. Any other value, or an unparsable
 * parameter, gives Hidden, which still reserves layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using TorbeTix.Failover.Common.Enums;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts an ActivityStatus value to a Visibility state.
/// </summary>
public class ActivityStatusToVisibilityConverter : BaseValueConverter<ActivityStatusToVisibilityConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (Enum.TryParse((string)parameter, out ActivityStatus activityStatus))
            if (value is ActivityStatus status)
                if (status == activityStatus)
                    return Visibility.Visible;

        return Visibility.Hidden;
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
