/*
 * Picks the caption for the button that toggles a system's activity. An Active system offers
 * deactivation and a Standby one offers activation. Any other value, including null or an object
 * that is not an ActivityStatus, yields the unreachable label.
 */
using System;
using System.Globalization;
using TorbeTix.Failover.Common.Enums;
using TorbeTix.Failover.WPF.Resources;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Converts an ActivityStatus value to a user-friendly button text string for the relevant action.
/// </summary>
public class ActivityStatusToButtonTextConverter : BaseValueConverter<ActivityStatusToButtonTextConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A nullable status with no value is boxed as null, so it fails this pattern and shows as
        // unreachable.
        if (value is not ActivityStatus activityStatus)
            return FailoverStringResources.Label_Unreachable;
            
        return activityStatus switch
        {
            ActivityStatus.Active => FailoverStringResources.Label_Deactivate,
            ActivityStatus.Standby => FailoverStringResources.Label_Activate,
            _ => FailoverStringResources.Label_Unreachable
        };
    }

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
