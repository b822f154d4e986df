namespace ELM.Model
{
    /// <summary>
    /// Holds fixed web addresses; const values are copied into calling code at compile time, so
    /// changing one means rebuilding its callers.
    /// </summary>
    public static class ExternalUrls
    {
        public const string BaseUrl = "https://www.ledvendor.example";
        public const string PixelDesigner = "https://pixeldesigner.ledvendor.example/?from=elm";
        public const string RentStandard = "https://www.ledvendor.example/rent-led.html";
        public const string RentWhiteLabel = "https://www.ledvendor.example/rent-led-WhiteLabelStandard.html";
        public const string RentSuccess = "https://www.ledvendor.example/rentSuccess.html";

        /// <summary>
        /// Joined to BaseUrl on each read, so its host follows BaseUrl.
        /// </summary>
        public static string UpdateHistory => BaseUrl + "/Vendor_New_HTML_April_2025/updatehistory.html?from=elm";
    }
}
