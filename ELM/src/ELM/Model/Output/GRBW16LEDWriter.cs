/*
 * Splits each pixel into colour plus white with the byte RGB2RGBW and writes green, red, blue,
 * white as 16-bit channels shifted into the high byte; gains are not supported.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class GRBW16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB p = pixels[i];
                byte r = p.R, g = p.G, b = p.B;
                byte w;

                // RGB2RGBW moves the shared grey part into w: pure white comes back as r = g = b =
                // 0 with w = 255, while pure red stays (255,0,0) with w = 0.
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);

                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)(g << 8), (ushort)(r << 8), (ushort)(b << 8), (ushort)(w << 8));
            }
        }

        public bool SupportColorMult { get { return false; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Do nothing, not supported for this...
        }
    }
}
