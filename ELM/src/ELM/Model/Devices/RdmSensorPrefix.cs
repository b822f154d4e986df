using System;
using System.Globalization;

namespace ELM.Model.Devices
{
    /// <summary>
    /// RDM sensor values cross the wire as a signed 16 bit integer together with an 8 bit unit
    /// prefix. Prefixes 0x01 to 0x0A are negative powers of ten (deci to yocto), 0x11 to 0x1A
    /// positive ones (deca to yotta); any other prefix scales by one.
    /// </summary>
    public static class RdmSensorPrefix
    {
        /// <summary>Unit prefix to power of ten, signed in both directions.</summary>
        public static int Exponent(byte prefix)
        {
            switch (prefix)
            {
                case 0x00: return 0;
                case 0x01: return -1;
                case 0x02: return -2;
                case 0x03: return -3;
                case 0x04: return -6;
                case 0x05: return -9;
                case 0x06: return -12;
                case 0x07: return -15;
                case 0x08: return -18;
                case 0x09: return -21;
                case 0x0A: return -24;
                case 0x11: return 1;
                case 0x12: return 2;
                case 0x13: return 3;
                case 0x14: return 6;
                case 0x15: return 9;
                case 0x16: return 12;
                case 0x17: return 15;
                case 0x18: return 18;
                case 0x19: return 21;
                case 0x1A: return 24;
                default: return 0;
            }
        }

        /// <summary>The multiplier a prefix applies to its raw integer reading.</summary>
        public static double Scale(byte prefix) => Math.Pow(10, Exponent(prefix));

        /// <summary>Convert a raw 16 bit reading into its engineering unit.</summary>
        public static double Apply(short raw, byte prefix)
        {
            int exp = Exponent(prefix);
            if (exp == 0)
            {
                // With no exponent the raw value is returned as is; unknown prefixes land here
                // too.
                return raw;
            }

            // Decimal scaling avoids binary rounding: raw 1234 with prefix 0x03 gives exactly
            // 1.234, not 1.2339999.
            return (double) ScaleDecimal(raw, exp);
        }

        /// <summary>Readable magnitude. Shows a fixed number of decimals for negative exponents.</summary>
        public static string Format(short raw, byte prefix)
        {
            int exp = Exponent(prefix);
            decimal value = ScaleDecimal(raw, exp);
            if (exp >= 0)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            // The decimal count equals the negative exponent: raw 5 with prefix 0x03 prints
            // "0.005", and raw 1500 prints "1.500".
            return value.ToString("F" + (-exp).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private static decimal ScaleDecimal(short raw, int exp)
        {
            decimal value = raw;
            if (exp > 0)
            {
                for (int i = 0; i < exp; i++)
                {
                    // At most 32767 times 10^24, which stays inside decimal's range, so this never
                    // overflows.
                    value *= 10M;
                }

                return value;
            }

            for (int i = 0; i < -exp; i++)
            {
                // For the smallest prefixes the quotient falls below decimal's 28 digit precision
                // and rounds to zero.
                value /= 10M;
            }

            return value;
        }
    }
}
