/*
 * One-way converter from white LED type and white dim behaviour enum values to display strings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static ELM.Model.StripFixture;

namespace ELM.View
{
  /// <summary>
  /// Renders the white LED type and white dim behaviour enums as friendly display names.
  /// </summary>
  public class WhiteFriendlyNameConverter : IValueConverter
  {
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
      if (value is ELEDType et)
      {
        switch (et)
        {
          case ELEDType.WhiteSingle: return awe.jlw(13788210);
          case ELEDType.WhiteDual:   return awe.jlw(13033812);
          case ELEDType.WhiteTriple: return awe.jlw(13011180);
        }
      }
      else if (value is EWhiteDimBehaviour wdb)
      {
        switch (wdb)
        {
          case EWhiteDimBehaviour.constantColour: return awe.jlw(12810455);
          case EWhiteDimBehaviour.dimToWarm:      return awe.jlw(12902980);
        }
      }

      // Enum values without a case, and values of any other type, fall back to ToString. Null
      // gives an empty string.
      return value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Binding.DoNothing leaves the bound source unchanged, so edits never flow back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    { return Binding.DoNothing; }
  }
}
