using System.Windows;
namespace ELM.View
{
    /// <summary>
    /// Shows the element when the bound value's text equals the converter
    /// parameter's text; collapses it otherwise.
    /// </summary>
    public sealed class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // Compares text ordinally, so the parameter must match the enum name exactly,
            // including case.
            if (value != null && parameter != null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal))
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // Reverse conversion never changes the source.
            return Binding.DoNothing;
        }
    }
}
