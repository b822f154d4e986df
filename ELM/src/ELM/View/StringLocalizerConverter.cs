namespace ELM.View
{
    /// <summary>
    /// WPF value converter that returns the localized string for the key
    /// passed as the converter parameter.
    /// </summary>
    public class StringLocalizerConverter : IValueConverter
    {
        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // The bound value is ignored. A missing or non-string parameter is looked up as an
            // empty key.
            return ELM.View.Localizer.T(parameter as string ?? "");
        }

        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo culture)
        {
            // One-way only, so nothing is written back.
            return null;
        }
    }
}
