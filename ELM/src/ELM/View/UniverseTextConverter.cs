namespace ELM.View
{
    /// <summary>
    /// Shows a universe number as text; negative values show as empty text,
    /// and empty text is written back as -1.
    /// </summary>
    public sealed class UniverseTextConverter : IValueConverter
    {
        public object Convert(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // Non-int values also show as empty text.
            if (value is int universe && universe >= 0)
            {
                return universe.ToString(CultureInfo.InvariantCulture);
            }
            return "";
        }

        public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // Surrounding whitespace is ignored. Blank text means no universe, which is -1.
            var text = (value as string)?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }
            // Invalid or negative text leaves the source unchanged.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var universe) || universe < 0)
            {
                return Binding.DoNothing;
            }
            return universe;
        }
    }
}
