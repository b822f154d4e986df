/*
 * Writes each pixel's blue byte unchanged to one 8-bit channel with setByte; red, green and gains
 * are ignored.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class WhiteBlueLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                // No scaling happens here, so the channel carries the same 0–255 value as the
                // pixel's blue.
                buffers[addresses[i].Universe].setByte(addresses[i].Address, p.B);
            }
        }

        public bool SupportColorMult { get { return false; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // Do nothing, not supported for this...
        }
    }
}
