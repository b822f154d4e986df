/*
 * One-way WPF converter that shows a bound numeric value as an invariant-culture integer string,
 * or as an empty string for null. Edits made in the view are never written back.
 */
using System.Globalization;
using System.Windows.Data;

namespace ELM.View
{
    public class BitDepthToNumberConverter: IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            int intValue = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return intValue.ToString(CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
