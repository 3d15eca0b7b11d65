/*
 * Lets a view show a localized format string filled with bound values: the converter parameter
 * is the string's key, and the values of a MultiBinding fill it through Loc.F. A view adds a
 * binding to Loc.Instance.Language, which the format ignores, so the text follows a language
 * switch; while any value is not there yet, the text stays empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GallaVia.Localization;

public sealed class LocFormatConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Contains(DependencyProperty.UnsetValue) ? string.Empty : Loc.F((string)parameter!, values);

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
