/*
 * Mixes each pixel's red, green and blue, weighted by gains, into one 16-bit channel written with
 * setShort at the pixel's address.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class White16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // The three weights add up to about 257, so white (255,255,255) at unit gains gives
            // 65535; green weighs most and blue least, so pure green gives 38666 and pure blue
            // 7209.
            redMult *= 77.100006f;
            greenMult *= 151.62999f;
            blueMult *= 28.27f;
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                // Adding 0.5 before the cast rounds to nearest. A sum that a gain above 1 pushes
                // past 65535 is held at 65535.
                buffers[addresses[i].Universe].setShort(addresses[i].Address, (ushort)Math.Min(p.R * redMult + p.G * greenMult + p.B * blueMult + 0.5f, UInt16.MaxValue));
            }
        }
    }
}
