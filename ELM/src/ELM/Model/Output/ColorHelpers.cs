/*
 * Converts colours between forms the LED writers need: colour temperature to RGB, RGB to HSL and
 * back, and RGB into extra white and amber channels. The white split takes a white share from HSL
 * saturation and luminance and scales the colour channels down by the matching ratio; the amber
 * split gives hues within 45 degrees of 45 an amber value and dims red and green to match.
 * RGB2RGBWA runs the white step, then the amber step, both from one HSL reading of the input. Byte
 * overloads round to 0–255; the float split overloads return unclamped fractions.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public static class ColorHelpers
    {
        /// <summary>
        /// Approximates the RGB of a colour temperature with piecewise log fits on kelvin / 100,
        /// split at 66, clamping each channel to 0–255 before rounding. At 2000 K temp is 20, so
        /// blue is 0; at 6500 K temp is 65, giving about (255, 250, 254).
        /// </summary>
        public static RGB Kelvin2RGB(double kelvin)
        {
            double temp = kelvin / 100.0;
            double red, green, blue;

            // Red
            if (temp < 66)
            {
                red = 255;
            }
            else
            {
                red = temp - 55;
                red = 351.97690566805693 + 0.114206453784165 * red - 40.25366309332127 * Math.Log(red);

                // At 6600 K the fit gives about 256.7, which the upper clamp holds at 255.
                if (red < 0) red = 0;
                if (red > 255) red = 255;
            }

            // Green
            if (temp < 66)
            {
                green = temp - 2;
                green = -155.25485562709179 - 0.44596950469579133 * green + 104.49216199393888 * Math.Log(green);

                if (green < 0) green = 0;
                if (green > 255) green = 255;
            }
            else
            {
                green = temp - 50;
                green = 325.4494125711974 + 0.07943456536662342 * green - 28.0852963507957 * Math.Log(green);

                if (green < 0) green = 0;
                if (green > 255) green = 255;
            }

            // Blue
            if (temp >= 66)
            {
                blue = 255;
            }
            else if (temp <= 20)
            {
                blue = 0;
            }
            else
            {
                blue = temp - 10;
                blue = -254.76935184120902 + 0.8274096064007395 * blue + 115.67994401066147 * Math.Log(blue);

                if (blue < 0) blue = 0;
                if (blue > 255) blue = 255;
            }

            return new RGB((byte)Math.Round(red), (byte)Math.Round(green), (byte)Math.Round(blue));
        }

        /// <summary>
        /// Byte overload: normalises to 0–1, finds HSL luminance and saturation, and keeps the
        /// saturation, capped for bright colours, as the share of colour; the rest of the luminance
        /// becomes white. Pure red (255,0,0) has saturation 1, so w is 0 and red is kept; white
        /// (255,255,255) gives w = 255 and zeroes r, g and b.
        /// </summary>
        public static void RGB2RGBW(ref byte red, ref byte green, ref byte blue, out byte w)
        {
            float r = red / 255f;
            float g = green / 255f;
            float b = blue / 255f;
            // Calculate the minimum and maximum RGB values
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);

            // Calculate luminance (average of max and min RGB values)
            float c = max - min;
            float luminance = (max + min) / 2f;

            // Calculate saturation
            float saturation = 0f;

            if (c != 0f)
            {
                saturation = luminance < 0.5f ? c / (max + min) : c / (2f - max - min);
            }

            // Check for extremely dim/bright hues:
            float ws = saturation;
            if (luminance > 0.5)
            {
                // Above half luminance the cap 1 − 2(l − 0.5) falls to 0 at l = 1, so very bright
                // colours send more into white; at l = 0.75 the cap is 0.5.
                ws = Math.Min(ws, 1f - (luminance - 0.5f) * 2f);
            }

            // Adding 0.5 before the cast rounds to nearest; a mid grey of 128 has l ≈ 0.502 and ws
            // = 0, so w = 128.
            w = (byte)((1f - ws) * luminance * 255f + 0.5f);

            // Channels are scaled by ws / l only when the kept colour share is below the
            // luminance; when ws is at least l they are left as given.
            if (luminance > ws)
            {
                if (luminance > 0f)
                {
                    float ratio = ws / luminance;
                    red = (byte)(red * ratio + 0.5f);
                    green = (byte)(green * ratio + 0.5f);
                    blue = (byte)(blue * ratio + 0.5f);
                }
                else
                {
                    red = 0;
                    green = 0;
                    blue = 0;
                }
            }
        }

        /// <summary>
        /// Float overload of the same split: inputs are used in whatever scale they arrive, w is (1
        /// − ws) times l with no rounding, and r, g, b are scaled by ws / l; RGBW16LEDWriter and
        /// RBGW16LEDWriter clamp the results afterwards.
        /// </summary>
        public static void RGB2RGBW(ref float r, ref float g, ref float b, out float w)
        {
            // Calculate the minimum and maximum RGB values
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);

            // Calculate luminance (average of max and min RGB values)
            float c = max - min;
            float luminance = (max + min) / 2f;

            // Calculate saturation
            float saturation = 0f;

            if (c != 0f)
            {
                saturation = luminance < 0.5f ? c / (max + min) : c / (2f - max - min);
            }

            // Check for extremely dim/bright hues:
            float ws = saturation;
            if (luminance > 0.5)
            {
                ws = Math.Min(ws, 1f - (luminance - 0.5f) * 2f);
            }

            w = (1f - ws) * luminance;

            if (luminance > ws)
            {
                if (luminance > 0f)
                {
                    float ratio = ws / luminance;
                    r = r * ratio;
                    g = g * ratio;
                    b = b * ratio;
                }
                else
                {
                    r = 0;
                    g = 0;
                    b = 0;
                }
            }
        }

        /// <summary>
        /// Float overload for amber: reads hue, saturation and luminance, caps saturation for
        /// bright colours, and measures the hue's distance from 45 degrees as a fraction of 45.
        /// Hues 45 or more degrees away, such as 0 and 90, get no amber; at 22.5 degrees amberness
        /// is 0.5, so at most half goes to amber. Blue is never changed.
        /// </summary>
        public static void RGB2RGBA(ref float r, ref float g, ref float b, out float a)
        {
            float h, sl, l;

            RGB2HSL(r, g, b, out h, out sl, out l);

            float s = sl;

            if (l > 0.5f)
            {
                s = Math.Min(s, 1f - (l - 0.5f) * 2f);
            }

            float amberness = Math.Abs(45f - h);
            amberness /= 45f;
            if (amberness < 1)
            {
                // target is the amber share: saturation times min(1, 2l) times closeness to 45
                // degrees, so dark colours give less amber; r and g are multiplied by 1 − target
                // to hand that share over.
                float target = s * Math.Min(1f, l * 2f) * (1f - amberness);
                float ratio = 1f - target;
                r = r * ratio;
                g = g * ratio;
                a = target;
            }
            else
            {
                a = 0;
            }
        }

        /// <summary>
        /// Byte overload of the same rule; red and green truncate after scaling while the amber
        /// byte is rounded with +0.5.
        /// </summary>
        public static void RGB2RGBA(ref byte red, ref byte green, ref byte blue, out byte a)
        {
            float h, sl, l;
            RGB2HSL(red, green, blue, out h, out sl, out l);

            float s = sl;

            if (l > 0.5f)
            {
                s = Math.Min(s, 1f - (l - 0.5f) * 2f);
            }

            float amberness = Math.Abs(45f - h);
            amberness /= 45f;

            if (amberness < 1)
            {
                float target = s * Math.Min(1f, l * 2f) * (1f - amberness);
                float ratio = 1f - target;

                red = (byte)(red * ratio);
                green = (byte)(green * ratio);
                a = (byte)(target * 255 + 0.5f);
            }
            else
            {
                a = 0;
            }
        }

        /// <summary>
        /// Runs the white split and then the amber split: white scales r, g, b by s / l, then amber
        /// further scales red and green by 1 − target. Pure white has s = 0, so w = 255, all colour
        /// is zeroed and a stays 0; an orange (255,191,0) at hue 45 with s = 1 keeps no white and
        /// moves all red and green into a = 255.
        /// </summary>
        public static void RGB2RGBWA(ref byte red, ref byte green, ref byte blue, out byte w, out byte a)
        {
            float h, sl, l;
            RGB2HSL(red, green, blue, out h, out sl, out l);

            float s = sl;

            if (l > 0.5)
            {
                s = Math.Min(s, 1f - (l - 0.5f) * 2f);
            }

            w = (byte)((1f - s) * l * 255f + 0.5f);
            
            if (l > s)
            {
                if (l > 0f)
                {
                    float ratio = s / l;
                    red = (byte)(red * ratio + 0.5f);
                    green = (byte)(green * ratio + 0.5f);
                    blue = (byte)(blue * ratio + 0.5f);
                }
                else
                {
                    red = 0;
                    green = 0;
                    blue = 0;
                }
            }

            // h, s and l still describe the input colour, not what is left after the white step.
            float amberness = Math.Abs(45f - h);
            amberness /= 45f;

            if (amberness < 1)
            {
                float target = s * Math.Min(1f, l * 2f) * (1f - amberness);
                float ratio = 1f - target;

                red = (byte)(red * ratio);
                green = (byte)(green * ratio);
                a = (byte)(target * 255 + 0.5f);
            }
            else
            {
                a = 0;
            }
        }

        // Given a byte red, green, and blue (e.g. RGB888 or 6 hex digits)
        // Produce a hue (0->360), saturation (0->1), and luminance/value (0->1)
        public static void RGB2HSL(byte red, byte green, byte blue, out float hue, out float saturation, out float luminance)
        {
            float r = red / 255f;
            float g = green / 255f;
            float b = blue / 255f;

            // Calculate the minimum and maximum RGB values
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);

            // Calculate luminance (average of max and min RGB values)
            float chroma = max - min;
            luminance = (max + min) / 2f;

            // Greys keep hue 0 and saturation 0 because chroma is 0, which also avoids dividing by
            // zero below.
            hue = 0;
            saturation = 0;

            // Calculate saturation
            if (chroma != 0f)
            {
                saturation = luminance < 0.5f ? chroma / (max + min) : chroma / (2f - max - min);
                
                // The hue sector is picked by which channel is the maximum, checking red first on
                // ties; (255,128,0) gives hue ≈ 30, saturation 1, luminance 0.5.
                if (r == max)
                {
                    hue = (g - b) / chroma;
                }
                else if (g == max)
                {
                    hue = 2f + (b - r) / chroma;
                }
                else if (b == max)
                {
                    hue = 4f + (r - g) / chroma;
                }

                hue *= 60f;

                // Red-max colours with blue above green give a negative hue, which wraps: magenta
                // (255,0,255) gives −60, then 300.
                if (hue < 0f)
                {
                    hue += 360f;
                }
            }
        }

        /// <summary>
        /// Float overload of the same conversion; with inputs in 0–1, saturation and luminance also
        /// fall in 0–1.
        /// </summary>
        public static void RGB2HSL(float r, float g, float b, out float hue, out float saturation, out float luminance)
        {
            // Calculate the minimum and maximum RGB values
            float min = Math.Min(Math.Min(r, g), b);
            float max = Math.Max(Math.Max(r, g), b);

            // Calculate luminance (average of max and min RGB values)
            float chroma = max - min;
            luminance = (max + min) / 2f;

            hue = 0;
            saturation = 0;

            // Calculate saturation
            if (chroma != 0f)
            {
                saturation = luminance < 0.5f ? chroma / (max + min) : chroma / (2f - max - min);

                if (r == max)
                {
                    hue = (g - b) / chroma;
                }
                else if (g == max)
                {
                    hue = 2f + (b - r) / chroma;
                }
                else if (b == max)
                {
                    hue = 4f + (r - g) / chroma;
                }

                hue *= 60f;

                if (hue < 0f)
                {
                    hue += 360f;
                }
            }
        }

        // Given a hue (0->360), saturation (0->1), and luminance/value (0 -> 1)
        // Calculates the RGB bytes (e.g. RGB888 or 6 hex digits)
        public static void HSL2RGB(HSL hsl, ref RGB rgb)
        {
            // Results go into the caller's rgb through ref; hue in degrees becomes a 0–1 fraction
            // n, and each channel samples Hue_2_RGB a third of a turn apart. HSL(0, 1, 0.5) gives
            // q = 1, p = 0 and so (255, 0, 0).
            float r, g, b;
            if (hsl.Saturation > 0)
            {
                float q, p;
                float n = hsl.Hue / 360f;

                q = hsl.Luminance < 0.5f ? hsl.Luminance * (1f + hsl.Saturation) : hsl.Luminance + hsl.Saturation - hsl.Luminance * hsl.Saturation;

                p = 2f * hsl.Luminance - q;
                r = 255 * Hue_2_RGB(p, q, n + (1f / 3f));
                g = 255 * Hue_2_RGB(p, q, n);
                b = 255 * Hue_2_RGB(p, q, n - (1f / 3f));
                rgb.R = (byte)(r + 0.5f);
                rgb.G = (byte)(g + 0.5f);
                rgb.B = (byte)(b + 0.5f);
            }
            else
            {
                // With no saturation every channel is the luminance as a byte: 0.5 gives 128.
                rgb.R = rgb.G = rgb.B = (byte)(hsl.Luminance * 255 + 0.5f);
            }
        }

        /// <summary>
        /// Evaluates one channel of the HSL ramp at position a after a single wrap into 0–1, which
        /// covers the n ± 1/3 offsets HSL2RGB passes: it rises from v1 to v2 over the first sixth,
        /// holds v2 up to one half, falls back to v1 by two thirds and stays at v1 after.
        /// </summary>
        private static float Hue_2_RGB(float v1, float v2, float a)
        {
            if (a < 0f)
            {
                a++;
            }

            if (a > 1f)
            {
                a--;
            }

            if (6f * a < 1f)
            {
                return v1 + (v2 - v1) * 6f * a;
            }

            if (2f * a < 1f)
            {
                return v2;
            }

            if (3f * a < 2f)
            {
                return v1 + (v2 - v1) * ((2f / 3f) - a) * 6f;
            }

            return v1;
        }
    }
}
