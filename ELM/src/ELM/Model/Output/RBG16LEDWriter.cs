/*
 * Writes each pixel's red, blue and green bytes, in that order, as 16-bit channels with the byte
 * in the high half; no gains are applied.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RBG16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB p = pixels[i];
                // Each address index needs a matching pixel; a byte of 200 goes out as 200 << 8 =
                // 51200.
                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)(p.R << 8), (ushort)(p.B << 8), (ushort)(p.G << 8));
            }
        }

        public bool SupportColorMult { get { return false; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Do nothing, not supported for this...
        }
    }
}
