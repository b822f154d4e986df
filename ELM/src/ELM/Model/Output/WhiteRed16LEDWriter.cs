/*
 * Drives one 16-bit channel per address from each pixel's red byte scaled by the red gain; green
 * and blue play no part.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class WhiteRed16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // 257 turns a byte into a 16-bit level; a red gain of 0.5 on 255 gives 32768 after
            // rounding.
            redMult *= 257f;
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB p = pixels[i];
                buffers[addresses[i].Universe].setShort(addresses[i].Address, (ushort)Math.Min(p.R * redMult + 0.5f, UInt16.MaxValue));
            }
        }
    }
}
