// Stands in for MahApps.Metro.Controls.TextBoxHelper: the attached watermark text of a text box.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>Carries the watermark (hint text) attached to a text box.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(object), typeof(TextBoxHelper), new FrameworkPropertyMetadata(null));

        public static object GetWatermark(DependencyObject obj)
        {
            return obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, object value)
        {
            obj.SetValue(WatermarkProperty, value);
        }
    }
}
