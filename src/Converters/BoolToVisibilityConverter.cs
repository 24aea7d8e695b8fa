/*
 * Turns a bool binding value into Visible or Collapsed. A case-insensitive "Invert" parameter
 * flips the result, and converting back yields true only for Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Fensara.SpecChecker.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a bool, including null, counts as false, so it shows Collapsed
        // unless inverted.
        var boolValue = value is bool b && b;

        if (parameter is string direction && direction.Equals("Invert", StringComparison.OrdinalIgnoreCase))
        {
            boolValue = !boolValue;
        }

        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility visibility && visibility == Visibility.Visible;
    }
}
