/*
 * Maps a bound bool to a z-index, giving 10000 for true and 1 for false, so the true element
 * stacks above its siblings; converting back always gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ELM.View
{
    public class BoolToZIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? 10000 : 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return false;
        }
    }
}
