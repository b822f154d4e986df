/*
 * Writes each pixel's own red, green and blue bytes plus a white value from RGB2RGBW as four
 * 16-bit channels with the byte in the high half; gains are not supported.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RGBWmax16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                byte r = p.R, g = p.G, b = p.B;
                byte w;

                ColorHelpers.RGB2RGBW( ref r, ref g, ref b, out w );

                // The colour channels take p's bytes, not the reduced r, g, b, so pure white goes
                // out as full colour plus full white, and pure red as red only with w = 0.
                buffers[addresses[i].Universe].setShorts( addresses[i].Address, (ushort)(p.R << 8), (ushort)(p.G << 8), (ushort)(p.B << 8), (ushort)(w << 8) );
            }
        }

        public bool SupportColorMult { get { return false; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Do nothing, not supported for this...
        }
    }
}
