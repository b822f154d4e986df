// Stands in for netDxf's AciColor: a DXF colour, by AutoCAD Color Index, by layer or by block, or as true colour.
using System.Drawing;

namespace netDxf
{
    public class AciColor
    {
        const short ByLayerIndex = 256;
        const short ByBlockIndex = 0;

        AciColor(short index, byte r, byte g, byte b)
        {
            Index = index;
            R = r;
            G = g;
            B = b;
        }

        public static AciColor ByLayer => new AciColor(ByLayerIndex, 255, 255, 255);

        public static AciColor ByBlock => new AciColor(ByBlockIndex, 255, 255, 255);

        /// <summary>The colour index, 1 to 255; 256 for by layer, 0 for by block, -1 for a true colour.</summary>
        public short Index { get; }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public bool IsByLayer => Index == ByLayerIndex;

        public bool IsByBlock => Index == ByBlockIndex;

        /// <summary>The colour of an index of the AutoCAD Color Index; 256 and 0 give by layer and by block.</summary>
        public static AciColor FromIndex(short index)
        {
            if (index == ByLayerIndex)
                return ByLayer;
            if (index == ByBlockIndex)
                return ByBlock;
            if (index < 1 || index > 255)
                throw new ArgumentOutOfRangeException(nameof(index));
            aciToRgb(index, out byte r, out byte g, out byte b);
            return new AciColor(index, r, g, b);
        }

        /// <summary>A true colour from the 24-bit 0xRRGGBB value of group code 420.</summary>
        public static AciColor FromTrueColor(int rgb)
        {
            return new AciColor(-1, (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
        }

        /// <summary>By layer and by block have no colour of their own and give white.</summary>
        public Color ToColor()
        {
            if (IsByLayer || IsByBlock)
                return Color.White;
            return Color.FromArgb(R, G, B);
        }

        /// <summary>
        /// The AutoCAD Color Index: 1-9 are the named colours, 10-249 run through hues 15 degrees
        /// apart with five brightnesses, each full and pale, and 250-255 are greys.
        /// </summary>
        static void aciToRgb(short index, out byte r, out byte g, out byte b)
        {
            switch (index)
            {
                case 1: r = 255; g = 0; b = 0; return;
                case 2: r = 255; g = 255; b = 0; return;
                case 3: r = 0; g = 255; b = 0; return;
                case 4: r = 0; g = 255; b = 255; return;
                case 5: r = 0; g = 0; b = 255; return;
                case 6: r = 255; g = 0; b = 255; return;
                case 7: r = 255; g = 255; b = 255; return;
                case 8: r = 128; g = 128; b = 128; return;
                case 9: r = 192; g = 192; b = 192; return;
            }
            if (index >= 250)
            {
                r = g = b = (byte)(51 + (index - 250) * 204 / 5);
                return;
            }
            double[] values = { 255, 204, 153, 127, 76 };
            double hue = (index / 10 - 1) * 15.0;
            int digit = index % 10;
            double max = values[digit / 2];
            double min = digit % 2 == 0 ? 0 : max / 2;
            double sector = hue / 60.0;
            int i = (int)sector;
            double rise = min + (max - min) * (sector - i);
            double fall = max - (max - min) * (sector - i);
            double rr, gg, bb;
            switch (i)
            {
                case 0: rr = max; gg = rise; bb = min; break;
                case 1: rr = fall; gg = max; bb = min; break;
                case 2: rr = min; gg = max; bb = rise; break;
                case 3: rr = min; gg = fall; bb = max; break;
                case 4: rr = rise; gg = min; bb = max; break;
                default: rr = max; gg = min; bb = fall; break;
            }
            r = (byte)rr;
            g = (byte)gg;
            b = (byte)bb;
        }
    }
}
