namespace ELM.View
{
    /// <summary>
    /// Passes values through, but does not write null or empty strings
    /// back to the source.
    /// </summary>
    public sealed class IgnoreEmptyWriteConverter : IValueConverter
    {
        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            return value;
        }

        /// <summary>
        /// The source keeps its last value when the field is cleared. Any non-empty value is
        /// written through unchanged.
        /// </summary>
        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Binding.DoNothing;
            }
            if (value is string text && text.Length == 0)
            {
                return Binding.DoNothing;
            }
            return value;
        }
    }
}
