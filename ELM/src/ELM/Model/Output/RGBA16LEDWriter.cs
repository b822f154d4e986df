/*
 * Converts each gain-scaled pixel to red, green, blue plus amber with RGB2RGBA and writes the four
 * as 16-bit channels; amber takes over from red and green for hues near 45 degrees, while blue
 * passes through unchanged.
 */
using static ELM.Model.Constants;

namespace ELM.Model.Output
{
    public class RGBA16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels)
        {
        }

        public bool SupportColorMult { get { return true; } }
        public void write( UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<RGB> pixels, float redMult, float greenMult, float blueMult )
        {
            for( int i = 0; i < addresses.Length; i++ )
            {
                RGB p = pixels[i];
                float r = p.R * redMult / 255;
                float g = p.G * greenMult / 255;
                float b = p.B * blueMult / 255;

                float a;

                // RGB2RGBA reads these as 0–1 fractions; for an orange at hue 45 with saturation 1
                // and luminance 0.5, r and g drop to 0 and a becomes 1.
                ColorHelpers.RGB2RGBA( ref r, ref g, ref b, out a );

                buffers[addresses[i].Universe].setShorts( addresses[i].Address, (ushort)( Math.Clamp(r, 0f, 1f) * UInt16.MaxValue + 0.5f ), (ushort)( Math.Clamp(g, 0f, 1f) * UInt16.MaxValue + 0.5f ), (ushort)( Math.Clamp(b, 0f, 1f) * UInt16.MaxValue + 0.5f ), (ushort)( Math.Clamp(a, 0f, 1f) * UInt16.MaxValue + 0.5f ) );
            }
        }
    }
}
