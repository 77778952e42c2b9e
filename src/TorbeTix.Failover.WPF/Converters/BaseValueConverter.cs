using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace TorbeTix.Failover.WPF.Converters;

/// <summary>
/// Represents base class to define method members for a type converter class.
/// </summary>
/// <typeparam name="T">The class type to be converted.</typeparam>
public abstract class BaseValueConverter<T> : MarkupExtension, IValueConverter where T : class, new()
{
    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

    /// <summary>
    /// One shared instance per converter type is created on first use, so converters must hold no
    /// per-binding state.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Converter ??= new T();
    }

    /// <summary>
    /// Each closed generic type gets its own static field, so converters never share an instance.
    /// </summary>
    private static T Converter;
}
