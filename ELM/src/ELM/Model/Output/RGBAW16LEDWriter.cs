/*
 * Splits each pixel into colour, white and amber with RGB2RGBWA and writes red, green, blue,
 * amber, white as 16-bit channels with each byte in the high half; gains are not applied.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RGBAW16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB p = pixels[i];
                byte r = p.R, g = p.G, b = p.B;
                byte w, a;

                ColorHelpers.RGB2RGBWA(ref r, ref g, ref b, out w, out a);

                // Amber precedes white in this channel order; RGBWA16LEDWriter sends the same five
                // values with white before amber.
                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)(r << 8), (ushort)(g << 8), (ushort)(b << 8), (ushort)(a << 8), (ushort)(w << 8));
            }
        }

        public bool SupportColorMult { get { return false; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Do nothing, not supported for this...
        }
    }
}
