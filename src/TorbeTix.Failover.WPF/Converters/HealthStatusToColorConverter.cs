/*
 * Turns a health status into a brush for its indicator: green for Healthy, red for Unhealthy and
 * gray for anything else, including null.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using TorbeTix.Failover.Common.Enums;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts a HealthStatus value to an associated health status color brush.
/// </summary>
public class HealthStatusToColorConverter : BaseValueConverter<HealthStatusToColorConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not HealthStatus healthStatus)
            return new SolidColorBrush(Colors.Gray);

        return healthStatus switch
        {
            HealthStatus.Healthy => new SolidColorBrush(Colors.Green),
            HealthStatus.Unhealthy => new SolidColorBrush(Colors.Red),
            _ => new SolidColorBrush(Colors.Gray),
        };
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
