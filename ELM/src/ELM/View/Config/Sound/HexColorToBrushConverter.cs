using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ELM.View.Config.Sound
{
    /// <summary>
    /// Converts a #RRGGBB hex string into a frozen SolidColorBrush.
    /// Empty / unparseable strings fall back to grey.
    /// </summary>
    public sealed class HexColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s && !string.IsNullOrWhiteSpace(s))
            {
                try
                {
                    // ColorConverter also accepts named colours and #AARRGGBB, not just #RRGGBB.
                    var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
                    // Freezing makes the brush read-only and usable from other threads.
                    brush.Freeze();
                    return brush;
                }
                catch { /* fall through to default */ }
            }
            return Brushes.Gray;
        }
        /// <summary>
        /// One-way converter only; a two-way binding would throw on write-back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
