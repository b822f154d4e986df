using System.Collections.Generic;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Names the LED type family of added fixtures for analytics, so events carry a short
    /// category instead of each LED type.
    /// </summary>
    public static class LedTypeTelemetry
    {
        /// <summary>
        /// The family shared by all fixtures, "mixed" when they differ, null when there are none.
        /// </summary>
        public static string FamilyFor(IEnumerable<StripFixture> fixtures)
        {
            string family = null;
            foreach (var f in fixtures)
            {
                string own = FamilyFor(f.LEDType);
                if (family == null)
                    family = own;
                else if (family != own)
                    return "mixed";
            }
            return family;
        }

        public static string FamilyFor(StripFixture.ELEDType type)
        {
            if (StripFixture.isMultiEmitterWhite(type))
                return "multiEmitterWhite";
            if (StripFixture.isLegacyWhiteType(type))
                return "white";
            switch (type)
            {
                case StripFixture.ELEDType.RGBW:
                case StripFixture.ELEDType.RGBWmax:
                case StripFixture.ELEDType.RBGW:
                case StripFixture.ELEDType.GRBW:
                case StripFixture.ELEDType.WRGB:
                case StripFixture.ELEDType.WBGR:
                    return "rgbw";
                case StripFixture.ELEDType.RGBA:
                case StripFixture.ELEDType.RGBWA:
                case StripFixture.ELEDType.RGBAW:
                    return "rgba";
                default:
                    return "rgb";
            }
        }
    }
}
