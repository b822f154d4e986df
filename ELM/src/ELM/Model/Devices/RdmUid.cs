using System;
using System.Globalization;

namespace ELM.Model.Devices
{
    /// <summary>
    /// A 48-bit RDM Unique Identifier: the 16 bit manufacturer identifier and the 32 bit
    /// device identifier, printed and parsed as "XXXX:XXXXXXXX".
    /// </summary>
    public readonly struct RdmUid : IEquatable<RdmUid>
    {
        private readonly ushort m_manufacturerId;

        private readonly uint m_deviceId;

        public RdmUid(ushort manufacturerId, uint deviceId)
        {
            m_manufacturerId = manufacturerId;
            m_deviceId = deviceId;
        }

        public ushort ManufacturerId => m_manufacturerId;

        public uint DeviceId => m_deviceId;

        /// <summary>
        /// The identifier as one number: manufacturer in the high two bytes, device in the low
        /// four.
        /// </summary>
        public ulong Value => ((ulong) m_manufacturerId << 32) | m_deviceId;

        /// <summary>True for a broadcast UID (device identifier FFFFFFFF), to every device or to every device of one manufacturer.</summary>
        public bool IsBroadcast => m_deviceId == uint.MaxValue;

        /// <summary>The packed form back into an identifier.</summary>
        public static RdmUid FromUInt64(ulong packed48)
        {
            // Bits above 47 are discarded, so round-tripping Value through this is lossless.
            var manufacturerId = (ushort) ((packed48 >> 32) & 0xFFFF);
            var deviceId = (uint) (packed48 & 0xFFFFFFFF);
            return new RdmUid(manufacturerId, deviceId);
        }

        /// <summary>
        /// "XXXX:XXXXXXXX": manufacturer identifier and device identifier in hexadecimal,
        /// the same form ToString writes, so that what you read is what you paste.
        /// </summary>
        public static bool TryParse(string text, out RdmUid uid)
        {
            uid = default;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int colon = text.IndexOf(':', StringComparison.Ordinal);
            // The colon must have text on both sides: ":1234" and "1234:" are both rejected.
            if (colon <= 0 || colon >= text.Length - 1)
            {
                return false;
            }

            // Spaces around either half are trimmed, so "02A0 : 00000001" parses.
            string manufacturer = text.Substring(0, colon).Trim();
            string device = text.Substring(colon + 1).Trim();

            // HexNumber accepts no "0x" prefix, and values too wide for the field fail instead of
            // being truncated.
            if (!ushort.TryParse(manufacturer, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var m))
            {
                return false;
            }

            if (!uint.TryParse(device, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var d))
            {
                return false;
            }

            uid = new RdmUid(m, d);
            return true;
        }

        /// <summary>The string TryParse reads back, so that copying a UID out and pasting it in is lossless.</summary>
        public override string ToString()
            => m_manufacturerId.ToString("X4", CultureInfo.InvariantCulture) + ":" + m_deviceId.ToString("X8", CultureInfo.InvariantCulture);

        public bool Equals(RdmUid other)
            => m_manufacturerId == other.m_manufacturerId && m_deviceId == other.m_deviceId;

        public override bool Equals(object? obj) => obj is RdmUid other && Equals(other);

        /// <summary>
        /// Hashes the packed value, so an RdmUid and the ulong it packs to hash alike.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(RdmUid a, RdmUid b) => a.Equals(b);
        public static bool operator !=(RdmUid a, RdmUid b) => !a.Equals(b);
    }
}
