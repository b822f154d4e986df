/*
 * Drives one 16-bit channel per address from the pixel's blue byte times the blue gain; red and
 * green are ignored.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class WhiteBlue16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Only the blue gain is scaled by 257; with a gain of 1, blue 255 gives 65535 and blue
            // 0 gives 0.
            blueMult *= 257f;
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                buffers[addresses[i].Universe].setShort(addresses[i].Address, (ushort)Math.Min(p.B * blueMult + 0.5f, UInt16.MaxValue));
            }
        }
    }
}
