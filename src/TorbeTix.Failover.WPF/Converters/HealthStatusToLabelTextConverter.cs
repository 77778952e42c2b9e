/*
 * Gives the display label for a health status, with the same cases as the color converter. Healthy
 * and Unhealthy map to their labels, while null, other values or input that is not a HealthStatus
 * map to the unreachable label. Converting back is not supported.
 */
using System;
using System.Globalization;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.WPF.Resources;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts a HealthStatus value to a user-friendly label string value.
/// </summary>
public class HealthStatusToLabelTextConverter : BaseValueConverter<HealthStatusToLabelTextConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty nullable status arrives boxed as null and fails this check.
        if (value is not HealthStatus healthStatus) return FailoverStringResources.Label_Unreachable;

        return healthStatus switch
        {
            HealthStatus.Healthy => FailoverStringResources.Label_Healthy,
            HealthStatus.Unhealthy => FailoverStringResources.Label_Unhealthy,
            _ => FailoverStringResources.Label_Unreachable,
        };
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
