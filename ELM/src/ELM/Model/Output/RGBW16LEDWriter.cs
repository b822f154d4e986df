/*
 * Scales each pixel by per-colour gains to 0–1 fractions, moves the grey share into a white
 * channel with the float RGB2RGBW, and writes red, green, blue, white as 16-bit channels to the
 * pixel's universe buffer at its address.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RGBW16LEDWriter : LEDWriter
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
                // A gain of 1 keeps the fraction at byte / 255, so 255 gives 1.0; gains apply
                // before the white split, so they also change how much white is taken out.
                float r = p.R * redMult / 255;
                float g = p.G * greenMult / 255;
                float b = p.B * blueMult / 255;

                float w;

                // For a grey of 0.5 on every channel saturation is 0, so w becomes 0.5 and r, g
                // and b drop to 0.
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);

                // Scaling by 65535 maps 1.0 to full output. Values above 1 from gain are held at
                // full output.
                buffers[addresses[i].Universe].setShorts(addresses[i].Address, (ushort)(Math.Clamp(r, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(g, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(b, 0f, 1f) * UInt16.MaxValue + 0.5f), (ushort)(Math.Clamp(w, 0f, 1f) * UInt16.MaxValue + 0.5f));
            }
        }
    }
}
