/*
 * Converts colours between RGB, HSL and the extra-emitter forms RGBW, RGBA and RGBWA. Byte
 * overloads scale channels to 0..1, compute in float and convert back with rounding or truncation;
 * double overloads expect and return 0..1 values. White takes the unsaturated share of the colour,
 * and amber takes a share around 45° hue by lowering red and green. HSL2RGB runs the other way
 * through Hue_2_RGB.
 */
using System;

namespace TalmeZa.Model.Output
{
  public static class ColorHelpers
  {
    // RGB to RGBW
    // applys to in-place parameters
    public static void RGB2RGBW(ref byte red, ref byte green, ref byte blue, out byte w)
    {
      // Worked case 200,100,100: lum ≈ .588, sat ≈ .476, so w ≈ 79. The RGB factor ≈ .81 gives
      // 162,81,81.
      float r = red / 255f;
      float g = green / 255f;
      float b = blue / 255f;

      float minRGB = Math.Min(Math.Min(r, g), b);
      float maxRGB = Math.Max(Math.Max(r, g), b);
      float delta = maxRGB - minRGB;

      float lum = (maxRGB + minRGB) / 2.0f;
      float sat = 0.0f;
      if (delta != 0.0f)
      {
	      sat = (lum < 0.5) ? (delta / (maxRGB + minRGB)) : (delta / (2.0f - maxRGB - minRGB));
      }

	    float sat2 = sat;
	    // Above mid luminance saturation is capped at 1-(lum-0.5)*2; lum .75 caps it at .5. Pure
	    // white then has sat2 0, so w 255 and RGB scaled to 0.
	    if (lum > 0.5) sat2 = Math.Min(sat2, 1 - (lum - 0.5f) * 2);

	    w = (byte)((1.0 - sat2) * lum * 255 + 0.5);

      // When lum is not above sat2 the RGB is left untouched; pure red (lum .5, sat 1) keeps
      // 255,0,0 with w 0.
      if (lum > sat2)
      {
		    if (lum > 0)
		    {
			    float m = sat2 / lum;
		      red = (byte)(red * m + 0.5);
		      green = (byte)(green * m + 0.5);
		      blue = (byte)(blue * m + 0.5);
		    }
		    else
		    {
		      red = 0;
		      green = 0;
		      blue = 0;
		    }
      }
    }

    // applys to doubles
    // applys to in-place parameters
    public static void RGB2RGBW(ref double r, ref double g, ref double b, out double w)
    {
      // Same steps as the byte overload on 0..1 values, with no rounding and w left in 0..1.
      double minRGB = Math.Min(Math.Min(r, g), b);
      double maxRGB = Math.Max(Math.Max(r, g), b);
      double delta = maxRGB - minRGB;

      double lum = (maxRGB + minRGB) / 2.0f;
      double sat = 0.0f;
      if (delta != 0.0f)
      {
	      sat = (lum < 0.5) ? (delta / (maxRGB + minRGB)) : (delta / (2.0f - maxRGB - minRGB));
      }

	    double sat2 = sat;
	    if (lum > 0.5) sat2 = Math.Min(sat2, 1 - (lum - 0.5f) * 2);

	    w = (1 - sat2) * lum;

      if (lum > sat2)
      {
		    if (lum > 0)
		    {
			    double m = sat2 / lum;
		      r = r * m;
		      g = g * m;
		      b = b * m;
		    }
		    else
		    {
		      r = 0;
		      g = 0;
		      b = 0;
		    }
      }
    }

    // RGB to RGBA
    // applys to doubles
    // applys to in-place parameters
    public static void RGB2RGBA(ref double r, ref double g, ref double b, out double a)
    {
      double sat;
      double hue;
      double lum;

      ColorHelpers.RGB2HSL(r,g,b, out hue, out sat, out lum);

      double sat2 = sat;
	    if (lum > 0.5) sat2 = Math.Min(sat2, 1 - (lum - 0.5f) * 2);

      //max for 45deg
      double factorHue = Math.Abs(45 - hue) / 45f;

      if (factorHue < 1)
      {    
        double m = sat2 * Math.Min(1, lum * 2) * (1 - factorHue);
        double rem = 1 - m;

        // Blue is left unchanged, and in the else branch red and green are too.
        r = r * rem;
        g = g * rem;

        a = m;
      }
      else
      {
        a = 0;
      }
    }

    // RGB to RGBA
    public static void RGB2RGBA(ref byte red, ref byte green, ref byte blue, out byte a)
    {
      float sat;
      float hue;
      float lum;

      // Orange 255,191,0 gives hue ≈ 44.9°, lum .5, sat 1, so m ≈ .999. Red and green truncate to
      // 0 and a rounds to 255.
      ColorHelpers.RGB2HSL(red, green, blue, out hue, out sat, out lum);

      float sat2 = sat;
	    if (lum > 0.5) sat2 = Math.Min(sat2, 1 - (lum - 0.5f) * 2);

      //max for 45deg
      double factorHue = Math.Abs(45 - hue) / 45.0;

      if (factorHue < 1)
      {    
        double m = sat2 * Math.Min(1.0, lum * 2.0) * (1 - factorHue);
        double rem = 1 - m;

        red = (byte)(red * rem);
        green = (byte)(green * rem);

        a = (byte)(m * 255 + 0.5);
      }
      else
      {
        a = 0;
      }
    }

    public static void RGB2RGBWA(ref byte red, ref byte green, ref byte blue, out byte w, out byte a)
    {
      float sat;
      float hue;
      float lum;

      ColorHelpers.RGB2HSL(red, green, blue, out hue, out sat, out lum);

      float sat2 = sat;
      if (lum > 0.5) sat2 = Math.Min(sat2, 1 - (lum - 0.5f) * 2);

      // White is taken first. The amber step below then lowers the already reduced red and green,
      // while still using hue, sat2 and lum from the original colour.
      w = (byte)((1.0 - sat2) * lum * 255 + 0.5);

      if (lum > sat2)
      {
        if (lum > 0)
        {
	        float m = sat2 / lum;
          red = (byte)(red * m + 0.5);
          green = (byte)(green * m + 0.5);
          blue = (byte)(blue * m + 0.5);
        }
        else
        {
          red = 0;
          green = 0;
          blue = 0;
        }
      }

      //max for 45deg
      double factorHue = Math.Abs(45 - hue) / 45.0;

      if (factorHue < 1)
      {    
        double m = sat2 * Math.Min(1.0, lum * 2.0) * (1 - factorHue);
        double rem = 1 - m;

        red = (byte)(red * rem);
        green = (byte)(green * rem);

        a = (byte)(m * 255 + 0.5);
      }
      else
      {
        a = 0;
      }
    }


    // byte variant
    public static void RGB2HSL(byte red, byte green, byte blue, out float hue, out float saturation, out float luminance)
    {
      float r = red / 255f;
      float g = green / 255f;
      float b = blue / 255f;

      
      float minRGB = Math.Min(Math.Min(r, g), b);
      float maxRGB = Math.Max(Math.Max(r, g), b);
      float delta = maxRGB - minRGB;

      luminance = (maxRGB + minRGB) / 2.0f;
      hue = 0.0f;
      saturation = 0.0f;
      if (delta != 0.0f)
      {
	      saturation = (luminance < 0.5) ? (delta / (maxRGB + minRGB)) : (delta / (2.0f - maxRGB - minRGB));

        // The branch picks the dominant channel. 0,0,255 takes the blue case: 4 + 0 = 4, times 60
        // gives 240°.
        if (r == maxRGB)
          hue = (g - b) / delta;
        else if (g == maxRGB)
          hue = 2.0f + (b - r) / delta;
        else if (b == maxRGB)
          hue = 4.0f + (r - g) / delta;

        hue *= 60.0f;

        // A red-dominant colour with blue above green comes out negative: 255,0,128 gives about
        // -30°, stored as about 330°.
        if (hue < 0)
          hue += 360;
      }
    }

    // double variant
    public static void RGB2HSL(double r, double g, double b, out double hue, out double saturation, out double luminance)
    {
      // Same as the byte overload but on 0..1 inputs; a grey returns hue 0 and saturation 0.
      double minRGB = Math.Min(Math.Min(r, g), b);
      double maxRGB = Math.Max(Math.Max(r, g), b);
      double delta = maxRGB - minRGB;

      luminance = (maxRGB + minRGB) / 2.0f;
      hue = 0.0f;
      saturation = 0.0f;
      if (delta != 0.0f)
      {
	      saturation = (luminance < 0.5) ? (delta / (maxRGB + minRGB)) : (delta / (2.0f - maxRGB - minRGB));

        if (r == maxRGB)
          hue = (g - b) / delta;
        else if (g == maxRGB)
          hue = 2.0f + (b - r) / delta;
        else if (b == maxRGB)
          hue = 4.0f + (r - g) / delta;

        hue *= 60.0f;

        if (hue < 0)
          hue += 360;
      }
    }

    /// <summary>
    /// Hue is in degrees, saturation and luminance in 0..1. Zero saturation skips the hue math and
    /// writes luminance as equal R, G and B.
    /// </summary>
    public static void HSL2RGB(Constants.HSL hsl, ref Constants.RGB rgb)
    {
      if (hsl.Saturation > 0.0f)
	    {
		    float value1, value2;
		    float hue = hsl.Hue / 360.0f;
		    value2 = hsl.Luminance < 0.5f ? hsl.Luminance * (1.0f + hsl.Saturation) : (hsl.Luminance + hsl.Saturation) - (hsl.Luminance * hsl.Saturation);
		    value1 = 2.0f * hsl.Luminance - value2;
		    // Red, green and blue sample the hue a third of a turn apart; Hue_2_RGB wraps values
		    // that leave 0..1.
		    rgb.R = (byte)(255.0f * ColorHelpers.Hue_2_RGB(value1, value2, hue + (1.0f / 3.0f)) + 0.5);
		    rgb.G = (byte)(255.0f * ColorHelpers.Hue_2_RGB(value1, value2, hue) + 0.5);
		    rgb.B = (byte)(255.0f * ColorHelpers.Hue_2_RGB(value1, value2, hue - (1.0f / 3.0f)) + 0.5);
	    }
	    else
	    {
		    rgb.R = rgb.G = rgb.B = (byte)(hsl.Luminance * 255.0f + 0.5);
	    }
    }

    static private float Hue_2_RGB(float v1, float v2, float vH)
    {
      //Function to convert hue to RGB, called from HSL2RGB function.

	    //Clamp v
	    if (vH < 0.0f)
		    vH += 1.0f;
	    if (vH > 1.0f)
		    vH -= 1.0f;
	
	    // Piecewise ramp: rising over the first sixth, flat at v2 to one half, falling to two
	    // thirds, then v1.
	    if ((6.0f * vH) < 1.0f)
		    return (v1 + (v2 - v1) * 6.0f * vH);
	    if ((2.0f * vH) < 1.0f)
		    return v2;
	    if ((3.0f * vH) < 2.0f)
	    return (v1 + (v2 - v1) * ((2.0f / 3.0f) - vH) * 6.0f);
	
	    return v1;
    }
  }
}
