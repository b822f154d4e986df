namespace ELM.Model.Output
{
    /// <summary>
    /// Colour conversion applied when a pixel is written to an LED output.
    /// </summary>
    public enum LedConversion : uint
    {
        /// <summary>
        /// Explicit values since the enum is uint-backed; renumbering would change any stored or
        /// transmitted value.
        /// </summary>
        Rgb = 0,
        Rgbw = 1,
        RgbwMax = 2,
        Rgba = 3,
        Rgbwa = 4,
        Luma = 5,
        WhiteMix = 6,
    }
}
