/*
 * Flips a bool for data binding in both directions; any value that is not a bool becomes false.
 */
using System.Globalization;

namespace PrivaVio.MAUI.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : false;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : false;
}
