/*
 * One-way WPF converter from a bound bool to a Visibility, with an optional string parameter that
 * inverts the logic or hides instead of collapsing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ELM.View
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Flags are plain substring matches, so with "InvertHidden" or "Invert,Hidden" a false
            // value gives Visible and a true value gives Hidden.
            string paramString = parameter as string ?? "";

            bool invertLogic = paramString.Contains("Invert", StringComparison.Ordinal);
            bool useHidden = paramString.Contains("Hidden", StringComparison.Ordinal);

            // The bound value must be a bool, because null or any other type throws here.
            bool boolValue = (bool)value;

            if (invertLogic)
            {
                boolValue = !boolValue;
            }

            return boolValue ? Visibility.Visible : (useHidden ? Visibility.Hidden : Visibility.Collapsed);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Visibility.Collapsed;
        }
    }
}
