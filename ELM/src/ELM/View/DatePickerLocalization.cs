using ELM.ViewModel;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ELM.View
{
    // Localizes the DatePicker's empty-field watermark.
    //
    // When a DatePickerTextBox is loaded, its PART_Watermark template part
    // gets a one-way binding to Localizer.Instance, so the watermark text is
    // refreshed whenever the localizer reports a change.
    public static class DatePickerLocalization
    {
        /// <summary>Localized watermark, "Select a date" fallback.</summary>
        public static string WatermarkText =>
            Localizer.T("datePickerWatermark", "Select a date");

        const string WatermarkPart = "PART_Watermark";
        static bool s_installed;

        /// <summary>
        /// Registers a single class-level <see cref="FrameworkElement.Loaded"/>
        /// handler on <see cref="DatePickerTextBox"/>. Safe to call more than once.
        /// </summary>
        public static void Install()
        {
            // The flag ensures the class handler is registered only once, because each
            // registration would bind the watermark again on every load.
            if (s_installed)
                return;
            s_installed = true;

            EventManager.RegisterClassHandler(
                typeof(DatePickerTextBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(onDatePickerTextBoxLoaded));
        }

        /// <summary>
        /// A class handler on LoadedEvent reaches every DatePickerTextBox in the application,
        /// including ones created later, once Install has run.
        /// </summary>
        static void onDatePickerTextBoxLoaded(object sender, RoutedEventArgs a)
        {
            DatePickerTextBox tb = sender as DatePickerTextBox;
            if (tb == null)
                return;

            // Look up the watermark part in this textbox's own template.
            ContentControl watermark =
                tb.Template?.FindName(WatermarkPart, tb) as ContentControl;
            if (watermark == null)
                return;

            // The indexer path is only a change trigger: whenever the localizer raises a change
            // for it, the converter ignores the value and re-reads WatermarkText, falling back to
            // "Select a date".
            watermark.SetBinding(ContentControl.ContentProperty,
                new Binding("[datePickerWatermark]")
                {
                    Source = Localizer.Instance,
                    Mode   = BindingMode.OneWay,
                    Converter = WatermarkConverter.Instance,
                });
        }

        /// <summary>Maps any source value to the localized watermark text.</summary>
        sealed class WatermarkConverter : IValueConverter
        {
            public static readonly WatermarkConverter Instance = new WatermarkConverter();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                DatePickerLocalization.WatermarkText;

            /// <summary>
            /// Binding is one-way, so ConvertBack is never reached through this binding.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
