/*
 * Binding converters for XAML: one scales a numeric value by a factor passed as the converter
 * parameter, the other turns a font family name into a FontFamily, with a system font as fallback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using ELM.Model;

namespace ELM.View
{
  public class ValueMultiplierConverter : IValueConverter
  {
    /// <summary>
    /// The parameter is parsed with invariant culture, so "1.5" works in any locale. With that
    /// parameter a double 10 gives 15.0 and an int 3 gives Math.Ceiling(4.5) = 5. Any other value
    /// type yields a boxed int 0.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
      double mult = 1;

      if (parameter != null)
        mult = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);

      return value is double asDouble
           ? asDouble * mult
           : value is int asInt
           ? (int)Math.Ceiling(asInt * mult)
           : (object)0;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    { return false; }
  }

  public class FontFamilyConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
      // A non-string or empty value falls back to the system caption font. Any other name is
      // parsed by the one WPF font family converter held in the field.
      if (value is not string str || str == "")
        return SystemFonts.CaptionFontFamily;
      return m_converter.ConvertFromInvariantString(str);
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    { return false; }

    private System.Windows.Media.FontFamilyConverter m_converter = new();
  }
}
