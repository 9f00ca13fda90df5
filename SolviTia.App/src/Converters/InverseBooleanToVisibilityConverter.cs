/*
 * Shows an element when the value is false, null or not a boolean, and collapses it only for true;
 * ConvertBack returns true for anything but Visible, Hidden included.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolviTia.App.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not Visibility.Visible;
}
