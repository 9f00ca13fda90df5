/*
 * Flips a bound boolean both ways: Convert gives true for false, null or any non-boolean, and
 * ConvertBack gives true only for false.
 */
using System.Globalization;
using System.Windows.Data;

namespace SolviTia.App.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is false;
}
