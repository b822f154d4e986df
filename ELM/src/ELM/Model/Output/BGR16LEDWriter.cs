/*
 * Turns each 8-bit pixel into three 16-bit channel values in blue, green, red order, scaled by
 * per-colour gains, and passes them to setShorts on the buffer of the pixel's universe at its
 * address.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class BGR16LEDWriter : LEDWriter
    {
        public void write( UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels )
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write( UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult )
        {
            // Folding 257 into the gains maps 255 to 65535 at gain 1; the Min in the loop holds
            // larger products at 65535.
            redMult *= 257f;
            greenMult *= 257f;
            blueMult *= 257f;
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                buffers[addresses[i].Universe].setShorts( addresses[i].Address, (ushort)Math.Min( p.B * blueMult + 0.5f, UInt16.MaxValue ), (ushort)Math.Min( p.G * greenMult + 0.5f, UInt16.MaxValue ), (ushort)Math.Min( p.R * redMult + 0.5f, UInt16.MaxValue ) );
            }
        }
    }
}
