/*
 * Maps an activity status to its display label. Active and Standby get their own labels, while any
 * other enum value, null, or a value of another type falls back to the unreachable label.
 * Converting back is not supported.
 */
using System;
using System.Globalization;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.WPF.Resources;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts an ActivityStatus value to a user-friendly label string value.
/// </summary>
public class ActivityStatusToLabelTextConverter : BaseValueConverter<ActivityStatusToLabelTextConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty nullable status arrives boxed as null and is caught here.
        if (value is not ActivityStatus activityStatus) 
            return FailoverStringResources.Label_Unreachable;

        return activityStatus switch
        {
            ActivityStatus.Active => FailoverStringResources.Label_Active,
            ActivityStatus.Standby => FailoverStringResources.Label_Standby,
            _ => FailoverStringResources.Label_Unreachable
        };
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
