using System;

namespace ELM.Model.Output
{
    /// <summary>
    /// Pixel layout of an LED output: colour conversion, number of components,
    /// bits per component and component order.
    /// </summary>
    public readonly struct LedLayout
    {
        /// <summary>
        /// Bounds Components; with 16-bit components the largest Footprint is 5 * 16 / 8 = 10
        /// bytes.
        /// </summary>
        public const int MaxComponents = 5;

        public readonly LedConversion Conversion;
        public readonly uint Components;
        public readonly uint Bits;
        /// <summary>
        /// Stored without validation; its meaning is left to the code that consumes the layout.
        /// </summary>
        public readonly uint Order;

        public LedLayout(LedConversion conversion, uint components, uint bits, uint order)
        {
            if (components < 1 || components > MaxComponents)
                throw new ArgumentOutOfRangeException(nameof(components), components, $"a layout has 1 to {MaxComponents} components");
            // Only 8 and 16 are allowed, so Footprint is always a whole number of bytes.
            if (bits != 8 && bits != 16)
                throw new ArgumentOutOfRangeException(nameof(bits), bits, "a layout is 8 or 16 bits");
            Conversion = conversion;
            Components = components;
            Bits = bits;
            Order = order;
        }

        /// <summary>Bytes one pixel occupies at the destination (components * bits / 8).</summary>
        public int Footprint => (int)(Components * Bits / 8);
    }
}
