/*
 * Turns per-pixel RGB colours into DMX channel bytes for LED strip types. LedTypeTable builds,
 * once during static initialisation, a layout per LED type for 8-bit and 16-bit depth, holding the
 * conversion, channel count, channel width and packed channel order. Each writer class takes
 * parallel spans of DMX addresses and pixels. It converts each pixel where its type has white or
 * amber channels, then passes the bytes in that type's order to the UniverseBuffer selected by the
 * address's universe number. The writers hard-code their own channel order and do not read it from
 * the table.
 */
using System;
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    // Maps every LED type and bit depth to its wire layout: which normalised colour component each channel carries, in order.
    internal static class LedTypeTable
    {
        /// <summary>
        /// Component codes stored in the 4-bit order slots built by layout; every code fits in one
        /// slot.
        /// </summary>
        private const uint R = 0u;
        private const uint G = 1u;
        private const uint B = 2u;
        private const uint W = 3u;
        private const uint A = 4u;
        /// <summary>
        /// Number of LED type values held in each table; buildAll builds a layout for every integer
        /// from 0 to LedTypeCount - 1, so build needs a case for each of them.
        /// </summary>
        private const int LedTypeCount = 25;

        internal static LedLayout LayoutOf(StripFixture.ELEDType type, StripFixture.EBitDepth depth)
        {
            // The unsigned cast also rejects negative values: (uint)-1 is 4294967295, which is at
            // least LedTypeCount, so one comparison bounds both ends before the array index.
            if ((uint)type >= LedTypeCount)
            {
                throw new ArgumentOutOfRangeException(nameof(type), type, "Unsupported LED type.");
            }
            // Only Bit16 selects the 16-bit table; any other depth value falls back to the 8-bit
            // layouts.
            return (depth == StripFixture.EBitDepth.Bit16 ? s_bit16 : s_bit8)[(int)type];
        }
        private static LedLayout[] buildAll(StripFixture.EBitDepth depth)
        {
            LedLayout[] layouts = new LedLayout[LedTypeCount];
            for (int i = 0; i < LedTypeCount; i++)
            {
                layouts[i] = build((StripFixture.ELEDType)i, depth);
            }
            return layouts;
        }
        private static LedLayout build(StripFixture.ELEDType type, StripFixture.EBitDepth depth)
        {
            // A Bit16 request widens channels only for types where has16BitVariant is true, so the
            // Bit16 table can still hold 8-bit layouts for the other types.
            uint width = depth == StripFixture.EBitDepth.Bit16 && StripFixture.has16BitVariant(type) ? 16u : 8u;
            // Each case names the conversion and lists components in wire order; for example GRB
            // sends green, then red, then blue, and WRGB sends the white channel first.
            switch (type)
            {
            case StripFixture.ELEDType.RGB:          return layout(LedConversion.Rgb, width, R, G, B);
            case StripFixture.ELEDType.RBG:          return layout(LedConversion.Rgb, width, R, B, G);
            case StripFixture.ELEDType.BGR:          return layout(LedConversion.Rgb, width, B, G, R);
            case StripFixture.ELEDType.BRG:          return layout(LedConversion.Rgb, width, B, R, G);
            case StripFixture.ELEDType.GRB:          return layout(LedConversion.Rgb, width, G, R, B);
            case StripFixture.ELEDType.GBR:          return layout(LedConversion.Rgb, width, G, B, R);
            case StripFixture.ELEDType.RGBW:         return layout(LedConversion.Rgbw, width, R, G, B, W);
            // RGBWmax has its own conversion but the same R, G, B, W order as RGBW.
            case StripFixture.ELEDType.RGBWmax:      return layout(LedConversion.RgbwMax, width, R, G, B, W);
            case StripFixture.ELEDType.RBGW:         return layout(LedConversion.Rgbw, width, R, B, G, W);
            case StripFixture.ELEDType.GRBW:         return layout(LedConversion.Rgbw, width, G, R, B, W);
            case StripFixture.ELEDType.WRGB:         return layout(LedConversion.Rgbw, width, W, R, G, B);
            case StripFixture.ELEDType.WBGR:         return layout(LedConversion.Rgbw, width, W, B, G, R);
            case StripFixture.ELEDType.RGBA:         return layout(LedConversion.Rgba, width, R, G, B, A);
            case StripFixture.ELEDType.RGBWA:        return layout(LedConversion.Rgbwa, width, R, G, B, W, A);
            case StripFixture.ELEDType.RGBAW:        return layout(LedConversion.Rgbwa, width, R, G, B, A, W);
            // These types carry one channel: White takes W through the Luma conversion, while
            // WhiteCool, WhiteNeutral and WhiteWarm take the blue, green or red component through
            // the plain RGB conversion.
            case StripFixture.ELEDType.White:        return layout(LedConversion.Luma, width, W);
            case StripFixture.ELEDType.WhiteCool:    return layout(LedConversion.Rgb, width, B);
            case StripFixture.ELEDType.WhiteNeutral: return layout(LedConversion.Rgb, width, G);
            case StripFixture.ELEDType.WhiteWarm:    return layout(LedConversion.Rgb, width, R);
            // WWA, WAW and AWW reuse the plain RGB conversion, so each wire channel carries one
            // RGB component in the listed order.
            case StripFixture.ELEDType.WWA:          return layout(LedConversion.Rgb, width, B, G, R);
            case StripFixture.ELEDType.WAW:          return layout(LedConversion.Rgb, width, B, R, G);
            case StripFixture.ELEDType.AWW:          return layout(LedConversion.Rgb, width, R, G, B);
            // WhiteSingle, WhiteDual and WhiteTriple carry one, two or three channels with the
            // WhiteMix conversion, taking R, then G, then B.
            case StripFixture.ELEDType.WhiteSingle:  return layout(LedConversion.WhiteMix, width, R);
            case StripFixture.ELEDType.WhiteDual:    return layout(LedConversion.WhiteMix, width, R, G);
            case StripFixture.ELEDType.WhiteTriple:  return layout(LedConversion.WhiteMix, width, R, G, B);
            // Reached only for a value with no case; because buildAll runs from the static
            // initialisers, a gap in 0..24 makes the first use of LedTypeTable throw a
            // TypeInitializationException.
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "Unsupported LED type.");
            }
        }
        /// <summary>
        /// Narrows the layout's Footprint to ushort; LayoutOf's range check applies here as well,
        /// so an out-of-range type throws.
        /// </summary>
        internal static ushort FootprintOf(StripFixture.ELEDType type, StripFixture.EBitDepth depth)
        {
            return (ushort)LayoutOf(type, depth).Footprint;
        }
        // Packs the component order into 4-bit slots, first component in the lowest slot.
        private static LedLayout layout(LedConversion conversion, uint width, params uint[] order)
        {
            uint packed = 0u;
            for (int i = 0; i < order.Length; i++)
            {
                // Example: RBG passes 0, 2, 1, giving 0 | 2 << 4 | 1 << 8 = 0x120; no case passes
                // more than five components, so only the low 20 bits are used.
                packed |= order[i] << (4 * i);
            }
            // The channel count stored is the number of components passed, so the length of each
            // case's list sets that type's channel count.
            return new LedLayout(conversion, (uint)order.Length, width, packed);
        }
        /// <summary>
        /// Static initialisers run in textual order, so s_bit8 is built before s_bit16; neither
        /// initialiser reads the other table.
        /// </summary>
        private static readonly LedLayout[] s_bit8 = buildAll(StripFixture.EBitDepth.Bit8);
        private static readonly LedLayout[] s_bit16 = buildAll(StripFixture.EBitDepth.Bit16);
    }

    public class RGBLEDWriter : LEDWriter
    {
        /// <summary>
        /// The loop runs over addresses and reads the pixel at the same index, so pixels must be at
        /// least as long as addresses or the span indexer throws; any extra pixels are ignored.
        /// Each address's Universe selects the buffer, and its Address goes to setBytes with the
        /// channel values.
        /// </summary>
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Channels go out in R, G, B order, unchanged from the pixel.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.R, pixel.G, pixel.B);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RBGLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Same loop as RGBLEDWriter with green and blue swapped: pixel (10, 20, 30) is
                // passed as 10, 30, 20.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.R, pixel.B, pixel.G);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class GRBLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Red and green swap: pixel (10, 20, 30) is passed as 20, 10, 30.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.G, pixel.R, pixel.B);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class GBRLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Rotated order G, B, R: pixel (10, 20, 30) is passed as 20, 30, 10.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.G, pixel.B, pixel.R);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class BRGLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Order B, R, G: pixel (10, 20, 30) is passed as 30, 10, 20.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.B, pixel.R, pixel.G);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class BGRLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Reversed order: pixel (10, 20, 30) is passed as 30, 20, 10.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.B, pixel.G, pixel.R);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RGBWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                // RGB2RGBW takes the components by ref, so after the call r, g and b hold its
                // adjusted values rather than the pixel's, and w holds its white output; the
                // adjusted values are written in R, G, B, W order.
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, r, g, b, w);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RBGWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                // Same conversion as RGBWLEDWriter; only the order differs: R, B, G, then W.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, r, b, g, w);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class WRGBLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                // White comes first, followed by the converted components: W, R, G, B.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, w, r, g, b);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class WBGRLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                // White comes first, then the converted colour components reversed: W, B, G, R.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, w, b, g, r);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RGBWmaxLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                // Unlike RGBWLEDWriter, this writes the pixel's original components and takes only
                // the white value from RGB2RGBW, placing it after R, G, B.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, pixel.R, pixel.G, pixel.B, w);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class GRBWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                // Converted components in G, R, B order, with white last.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, g, r, b, w);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RGBALEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte a;
                // RGB2RGBA adjusts r, g and b by ref and returns amber as its out value; the bytes
                // are written in R, G, B, A order.
                ColorHelpers.RGB2RGBA(ref r, ref g, ref b, out a);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, r, g, b, a);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RGBAWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte a;
                byte w;
                // RGB2RGBWA returns amber first and white second; this writer passes white before
                // amber, after R, G, B.
                ColorHelpers.RGB2RGBWA(ref r, ref g, ref b, out a, out w);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, r, g, b, w, a);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class RGBWALEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte a;
                byte w;
                ColorHelpers.RGB2RGBWA(ref r, ref g, ref b, out a, out w);
                // Same conversion as RGBAWLEDWriter, but amber is passed before white, after R, G,
                // B.
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address, r, g, b, a, w);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class WhiteLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // The weights sum to 1.0, and adding 0.5 before the truncating byte cast rounds to
                // the nearest value. Example: (100, 50, 0) gives 30 + 29.5 + 0 + 0.5 = 60. White
                // (255, 255, 255) peaks near 255.5, which still truncates to 255, so the cast
                // never overflows.
                byte luminance = (byte)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11 + 0.5);
                // Each pixel takes a single channel, so setByte is used instead of setBytes.
                buffers[(int)addresses[i].Universe].setByte(addresses[i].Address, luminance);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class WhiteRedLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Only the red component is written; green and blue are dropped.
                buffers[(int)addresses[i].Universe].setByte(addresses[i].Address, pixel.R);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
    public class WhiteGreenLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB pixel = pixels[i];
                // Only the green component is written; red and blue are dropped.
                buffers[(int)addresses[i].Universe].setByte(addresses[i].Address, pixel.G);
            }
        }
        public bool SupportColorMult => false;
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
        }
    }
}
