/*
 * Turns a multi-binding of two tile modes and a zoom value into a Visibility for the zoom hint.
 * Convert unwraps the LocalizedEnum values and passes them to ShouldShow. Any missing or mistyped
 * input gives Collapsed. The conversion works one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ELM.Model.Media.Anim;

namespace ELM.View.Media;

/// <summary>
/// Shows the zoom hint only when tiling is on and the zoom is not negative.
/// </summary>
public class TileZoomHintConverter : IMultiValueConverter
{
    /// <summary>
    /// Either axis being tiled is enough. For example, tileX none, tileY tiled and zoom 0 gives
    /// true, while both axes none gives false for any zoom.
    /// </summary>
    public static bool ShouldShow(Configuration.ETileMode tileX, Configuration.ETileMode tileY, double zoom)
    {
        return (tileX != Configuration.ETileMode.none || tileY != Configuration.ETileMode.none) && zoom >= 0;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 3)
        {
            return Visibility.Collapsed;
        }

        var tileX = values[0] as LocalizedEnum<Configuration.ETileMode>;
        var tileY = values[1] as LocalizedEnum<Configuration.ETileMode>;
        // The third value must be a boxed double; an int zoom fails this pattern and collapses the
        // hint.
        if (tileX == null || tileY == null || !(values[2] is double zoom))
        {
            return Visibility.Collapsed;
        }

        return ShouldShow(tileX.Value, tileY.Value, zoom) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
