/*
 * Routes colour pixels into DMX universe buffers, each writer class handling one fixture channel
 * layout. Every writer reads the pixels in step with an address array. Each address picks a buffer
 * by its Universe and a start channel by its Address, then the writer stores one to five 8-bit or
 * 16-bit channel values there. The 8-bit writers report SupportColorMult as false and do their
 * work in the three-argument write. The 16-bit writers report true and do theirs in the
 * six-argument write, which scales each colour by its multiplier. White, amber, or
 * white-plus-amber channels come from ColorHelpers conversions.
 */
namespace TalmeZa.Model.Output
{
    // Red, ..., then R, G, B
    public class RGBLEDWriter : LEDWriter
    {
        /// <summary>
        /// The loop runs over addresses, not pixels: entry i of pixels goes to addresses[i], whose
        /// Universe indexes the buffer and whose Address is the first of the consecutive channels
        /// setBytes fills. pixels must hold at least addresses.Length entries, extra pixels are
        /// ignored, and an empty address array writes nothing.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.R, pixel.G, pixel.B);
            }
        }

        /// <summary>
        /// Reports false: this writer's output comes from the three-argument write, which applies
        /// no colour multipliers.
        /// </summary>
        public bool SupportColorMult
        {
            get {return false;}
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then R, B, G
    public class RBGLEDWriter : LEDWriter
    {
        /// <summary>
        /// Blue goes to the second channel and green to the third, so pixel (10, 20, 30) writes 10,
        /// 30, 20.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.R, pixel.B, pixel.G);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then G, R, B
    public class GRBLEDWriter : LEDWriter
    {
        /// <summary>
        /// Green goes first, so pixel (10, 20, 30) writes 20, 10, 30.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.G, pixel.R, pixel.B);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then G, B, R
    public class GBRLEDWriter : LEDWriter
    {
        /// <summary>
        /// Pixel (10, 20, 30) writes 20, 30, 10.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.G, pixel.B, pixel.R);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then B, R, G
    public class BRGLEDWriter : LEDWriter
    {
        /// <summary>
        /// Pixel (10, 20, 30) writes 30, 10, 20.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.B, pixel.R, pixel.G);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then B, G, R
    public class BGRLEDWriter : LEDWriter
    {
        /// <summary>
        /// Channels are fully reversed, so pixel (10, 20, 30) writes 30, 20, 10.
        /// </summary>
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    pixel.B, pixel.G, pixel.R);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then R, G, B, W
    public class RGBWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                // The components are copied into locals because RGB2RGBW takes them by ref and can
                // rewrite them while it produces w; the pixel array itself is left untouched.
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    r, g, b, w);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then G, R, B, W
    public class GRBWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w;
                // This is the same conversion as RGBWLEDWriter; only the order differs, with the
                // adjusted green written first and white last.
                ColorHelpers.RGB2RGBW(ref r, ref g, ref b, out w);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    g, r, b, w);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then R, G, B, A
    public class RGBALEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte a;
                // The amber value comes from RGB2RGBA, which can also adjust r, g and b through
                // its ref parameters before the four channels are stored.
                ColorHelpers.RGB2RGBA(ref r, ref g, ref b, out a);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    r, g, b, a);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then R, G, B, A, W
    public class RGBAWLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w, a;
                // This is the same RGB2RGBWA call as RGBWALEDWriter. The two writers differ only
                // in channel order: here amber is stored before white.
                ColorHelpers.RGB2RGBWA(ref r, ref g, ref b, out w, out a);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    r, g, b, a, w);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then R, G, B, W, A
    public class RGBWALEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                byte r = pixel.R;
                byte g = pixel.G;
                byte b = pixel.B;
                byte w, a;
                // White is written before amber, the reverse of RGBAWLEDWriter.
                ColorHelpers.RGB2RGBWA(ref r, ref g, ref b, out w, out a);
                buffers[(int)addresses[i].Universe].setBytes(addresses[i].Address,
                    r, g, b, w, a);
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // Red, ..., then W
    public class WhiteLEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];
                // The weights 0.3, 0.59 and 0.11 sum to 1.0, so the result stays within 0..255,
                // and the added 0.5 rounds before the cast truncates. For example, (255, 0, 0)
                // gives 77 and (255, 255, 255) gives 255.5, stored as 255.
                buffers[(int)addresses[i].Universe].setByte(addresses[i].Address,
                    (byte)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11 + 0.5) );
            }
        }

        public bool SupportColorMult
        {
            get { return false; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
        }
    };

    // 16 bits White
    public class White16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
        }

        /// <summary>
        /// Reports true: this writer's output comes from the six-argument write, which scales each
        /// colour by its multiplier.
        /// </summary>
        public bool SupportColorMult
        {
            get { return true; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
            // These factors are the 0.3/0.59/0.11 luma weights scaled by 257, and together they
            // sum to 257.0. White (255, 255, 255) with multipliers of 1 therefore gives 65535.5,
            // truncated to 65535, the 16-bit top. With every multiplier at 0.5 the same pixel
            // gives 32767.5 + 0.5, stored as 32768.
            redMult *= 77.1;
            greenMult *= 151.63;
            blueMult *= 28.27;
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];

                buffers[(int)addresses[i].Universe].setShort(addresses[i].Address,
                    (ushort)(pixel.R * redMult + pixel.G * greenMult + pixel.B * blueMult + 0.5));
            }
        }
    };

    // 16 bits Red, ..., then 16 bits R, G, B
    public class RGB16LEDWriter : LEDWriter
    {
        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
        {
        }

        public bool SupportColorMult
        {
            get { return true; }
        }

        public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
        {
            // 257 stretches 0..255 onto 0..65535 exactly, because 255 × 257 = 65535. A value of
            // 128 with multiplier 1 gives 32896.5, stored as 32896.
            redMult *= 257.0;
            greenMult *= 257.0;
            blueMult *= 257.0;
            for (int i = 0; i < addresses.Length; ++i)
            {
                Constants.RGB pixel = pixels[i];

                // setShorts stores three 16-bit values in consecutive channel pairs starting at
                // Address, so each pixel takes six channels.
                buffers[(int)addresses[i].Universe].setShorts(addresses[i].Address,
                    (ushort)(pixel.R * redMult + 0.5),
                    (ushort)(pixel.G * greenMult + 0.5),
                    (ushort)(pixel.B * blueMult + 0.5)
                    );
            }
        }
    };

	// 16 bits Red, ..., then 16 bits R, G, B, W
	public class RGBW16LEDWriter : LEDWriter
	{
		public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
		{
		}

		public bool SupportColorMult
		{
			get { return true; }
		}

		public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
		{
			for (int i = 0; i < addresses.Length; ++i)
			{
			    Constants.RGB pixel = pixels[i];
				// Dividing by 255 turns each scaled component into a fraction for the double
				// overload of RGB2RGBW. For example, R = 255 with redMult = 0.5 enters the
				// conversion as 0.5.
				double usedR = (pixel.R * redMult) / 255.0;
				double usedG = (pixel.G * greenMult) / 255.0;
				double usedB = (pixel.B * blueMult) / 255.0;
				double usedW;
				ColorHelpers.RGB2RGBW( ref usedR, ref usedG, ref usedB, out usedW ); 

                // Each fraction from the conversion is scaled to 16 bits and rounded: 0.5 gives
                // 32767.5 + 0.5, stored as 32768, and 1.0 gives 65535.
                buffers[(int)addresses[i].Universe].setShorts(addresses[i].Address,
                     (ushort)(usedR * 65535.0 + 0.5),
                     (ushort)(usedG * 65535.0 + 0.5),
                     (ushort)(usedB * 65535.0 + 0.5),
                     (ushort)(usedW * 65535.0 + 0.5)
                    );
            }
		}
	};

	// 16 bits Red, ..., then 16 bits R, G, B, A
	public class RGBA16LEDWriter : LEDWriter
	{
		public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels)
		{
        }

		public bool SupportColorMult
		{
			get { return true; }
		}

		public void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels, double redMult, double greenMult, double blueMult)
		{
			for (int i = 0; i < addresses.Length; ++i)
			{
			    Constants.RGB pixel = pixels[i];
				// This follows the same path as RGBW16LEDWriter, but the fourth channel is amber
				// from RGB2RGBA instead of white.
				double usedR = (pixel.R * redMult) / 255.0;
				double usedG = (pixel.G * greenMult) / 255.0;
				double usedB = (pixel.B * blueMult) / 255.0;
				double usedA;
				ColorHelpers.RGB2RGBA( ref usedR, ref usedG, ref usedB, out usedA ); 

                buffers[(int)addresses[i].Universe].setShorts(addresses[i].Address,
                     (ushort)(usedR * 65535.0 + 0.5),
                     (ushort)(usedG * 65535.0 + 0.5),
                     (ushort)(usedB * 65535.0 + 0.5),
                     (ushort)(usedA * 65535.0 + 0.5)
                    );
			}
		}
	};
}
