/*
 * Maps a gateway to a support level. Its ESTA code must name a manufacturer in the catalog. Then
 * the first profile with the same ESTA code is chosen whose OEM codes contain the gateway's OEM
 * value or whose model-name pattern matches its short or long name. Finally, the parsed firmware
 * version must fall within that profile's bounds. Each failure returns a match with a reason key,
 * and only a Supported result keeps its profile. A lazily built shared instance wraps the embedded
 * catalog.
 */
using System;
using System.Text.RegularExpressions;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// The single place that answers "what can this device do": ESTA code → manufacturer (always);
    /// manufacturer + OEM code or model name + firmware band → a device profile.
    /// </summary>
    public sealed class ProfileResolver
    {
        private readonly DeviceProfileCatalog m_catalog;

        /// <summary>
        /// The embedded catalog is loaded once, on the first read of Shared, and reused after that.
        /// </summary>
        private static readonly Lazy<ProfileResolver> s_shared =
            new(() => new ProfileResolver(DeviceProfileCatalog.LoadEmbedded()));

        /// <summary>The process-wide resolver over the embedded device profiles.</summary>
        public static ProfileResolver Shared => s_shared.Value;

        /// <summary>
        /// A null catalog is replaced by one built from null arguments, so m_catalog is never null
        /// inside Resolve.
        /// </summary>
        public ProfileResolver(DeviceProfileCatalog catalog) => m_catalog = catalog ?? new DeviceProfileCatalog(null, null);

        /// <summary>Resolve a gateway against the catalog (manufacturer always; profile when a match is
        /// confident).</summary>
        public ProfileMatch Resolve(Gateway gw)
        {
            if (gw == null)
                return new() { Level = DeviceSupportLevel.Unsupported, ReasonKey = "devicemanager.support.unsupported" };

            if (!m_catalog.EstaManufacturers.TryGetValue(gw.EstaCode, out string manufacturer) || string.IsNullOrEmpty(manufacturer))
                return new() { Level = DeviceSupportLevel.Unsupported, ReasonKey = "devicemanager.support.unsupported" };

            DeviceProfile profile = null;
            // Profiles are tried in catalog order, and the loop stops at the first hit, so when
            // two profiles match, the earlier one is used.
            foreach (DeviceProfile a in m_catalog.Profiles)
            {
                if (a.EstaCode != gw.EstaCode)
                    continue;
                // An OEM value of 0 is treated as absent, so it never matches an OEM list even if
                // that list contains 0.
                bool oemHit = gw.Oem != 0 && Array.IndexOf(a.OemCodes, gw.Oem) >= 0;
                if (oemHit || NameMatches(a.ModelNameRegex, gw))
                {
                    profile = a;
                    break;
                }
            }

            if (profile == null)
                return new() { Level = DeviceSupportLevel.ManufacturerKnownModelUnsupported, Manufacturer = manufacturer, ReasonKey = "devicemanager.support.manufacturerOnly" };

            ProfileMatch result = new() { Manufacturer = manufacturer, ModelName = profile.ModelName, Profile = profile };
            // An unparseable firmware string drops the profile and marks the badge Unknown,
            // keeping only the manufacturer and model name.
            int? fw = StormFirmware.TryParse(gw.FirmwareVersion);
            if (fw == null)
            {
                result.Level = DeviceSupportLevel.ManufacturerKnownModelUnsupported;
                result.Profile = null;
                result.Badge = FirmwareBadge.Unknown;
                result.ReasonKey = "devicemanager.support.unknownFirmware";
                return result;
            }

            // A null FirmwareMin becomes int.MinValue, so there is no lower bound. The Badge is
            // left at its default here.
            if (fw < (profile.FirmwareMin ?? int.MinValue))
            {
                result.Level = DeviceSupportLevel.ManufacturerKnownModelUnsupported;
                result.Profile = null;
                result.ReasonKey = "devicemanager.support.oldFirmware";
                return result;
            }

            // FirmwareMax is inclusive: with a max of 150, firmware 150 passes and 151 is reported
            // as newer.
            if (profile.FirmwareMax != null && fw > profile.FirmwareMax)
            {
                result.Level = DeviceSupportLevel.ManufacturerKnownModelUnsupported;
                result.Profile = null;
                result.Badge = FirmwareBadge.Newer;
                result.ReasonKey = "devicemanager.support.newerFirmware";
                return result;
            }

            result.Level = DeviceSupportLevel.Supported;
            result.Badge = FirmwareBadge.None;
            result.ConfigReady = profile.ConfigReady;
            return result;
        }

        /// <summary>
        /// Resolve a profile by model text alone (no ESTA code available). Skips the EstaCode 0x7FF0
        /// generic row.
        /// </summary>
        public DeviceProfile ResolveByModelName(string modelText)
        {
            if (string.IsNullOrWhiteSpace(modelText))
                return null;
            foreach (DeviceProfile a in m_catalog.Profiles)
                if (a.EstaCode != 0x7FF0 && TextMatches(a.ModelNameRegex, modelText))
                    return a;
            return null;
        }

        private static bool TextMatches(string pattern, string text)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(text))
                return false;
            // A new case-insensitive Regex is built on every call. A malformed catalog pattern
            // throws, and the catch turns that into "no match".
            try { return new Regex(pattern, RegexOptions.IgnoreCase).IsMatch(text); }
            catch { return false; }
        }

        internal static bool NameMatches(string pattern, Gateway a)
        {
            if (string.IsNullOrEmpty(pattern))
                return false;
            try
            {
                Regex re = new(pattern, RegexOptions.IgnoreCase);
                // && binds tighter than ||, so this is true when either non-empty name matches the
                // pattern.
                return !string.IsNullOrEmpty(a.ShortName) && re.IsMatch(a.ShortName)
                       || !string.IsNullOrEmpty(a.LongName) && re.IsMatch(a.LongName);
            }
            catch
            {
                return false;
            }
        }
    }
}
