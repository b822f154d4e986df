/*
 * Scales each pixel by per-colour gains into 0–1 fractions, splits off white with the float
 * RGB2RGBW, and writes red, blue, green, white as 16-bit channels to the pixel's universe buffer.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RBGW16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                RGB p = pixels[i];
                // Dividing by 255 after the gain gives the fractions the float RGB2RGBW works on;
                // a gain above 1 can push a value past 1.
                float r = p.R * redMult / 255;
                float g = p.G * greenMult / 255;
                float b = p.B * blueMult / 255;

                float w;

                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);

                // Clamping to 0–1 before scaling keeps the cast in range: 0.5 becomes 32768 after
                // rounding, and 1 or more becomes 65535.
                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)(Math.Clamp(r, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(b, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(g, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(w, 0f, 1f) * UInt16.MaxValue + 0.5f));
            }
        }
    }
}
