using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    /// <summary>
    /// Drives one 16-bit channel from the green component only.
    /// </summary>
    public class WhiteGreen16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            // 257 scales a byte to the full 16-bit range, so 255 becomes 65535 at gain 1.
            greenMult *= 257f;
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                // Only green and its gain reach the channel. Values that gains above 1 push past
                // 65535 are held at 65535.
                buffers[addresses[i].Universe].setShort(addresses[i].Address, (ushort)Math.Min(p.G * greenMult + 0.5f, UInt16.MaxValue));
            }
        }
    }
}
