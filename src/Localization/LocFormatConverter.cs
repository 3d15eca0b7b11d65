/*
 * Lets a view show a localized format string filled with bound values: the converter parameter
 * is the string's key, and the bound value (or the values of a MultiBinding) fill it through
 * Loc.F.
 */
using System.Globalization;
using System.Windows.Data;

namespace GallaVia.Localization;

public sealed class LocFormatConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Loc.F((string)parameter!, value);

    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        Loc.F((string)parameter!, values);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
