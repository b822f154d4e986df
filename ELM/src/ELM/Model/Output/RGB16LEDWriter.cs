/*
 * Scales each pixel's red, green and blue bytes by their gains to 16-bit values and writes them in
 * that order to the universe buffer the address selects, at its offset.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RGB16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // With the 257 factor a gain of 1 spans 0–65535; a gain of 2 on a byte of 200 gives
            // 102800, which Min caps at 65535.
            redMult *= 257f;
            greenMult *= 257f;
            blueMult *= 257f;
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)Math.Min(p.R * redMult + 0.5f, UInt16.MaxValue), (ushort)Math.Min(p.G * greenMult + 0.5f, UInt16.MaxValue), (ushort)Math.Min(p.B * blueMult + 0.5f, UInt16.MaxValue));
            }
        }
    }
}
