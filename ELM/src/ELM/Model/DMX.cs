/*
 * Defines a DMX address made of a universe and a channel address, equal only when both fields
 * match, and the fixed ranges for channel values, channel addresses and universe numbers that the
 * patcher and the universe buffer check against.
 */
namespace ELM.Model
{

    public struct DMXAddress
    {
        public ushort Universe;
        public ushort Address;

        public DMXAddress(ushort universe, ushort address)
        {
            Universe = universe;
            Address = address;
        }

        public bool Equals(DMXAddress other)
        {
            return Universe == other.Universe && Address == other.Address;
        }

        public override bool Equals(object? obj)
        {
            if (obj is not DMXAddress)
                return false;

            return Equals((DMXAddress) obj);
        }

        public override int GetHashCode()
        {
            // Equal addresses always give the same sum, which is all that Equals needs from the
            // hash.
            return Universe.GetHashCode() + Address.GetHashCode();
        }
    }

    public class DMX
    {
        public const int DMX_MIN = 0;
        public const int DMX_MAX = 255;
        public const int DMX_HIDEF_MAX = 65535;
        public const int DMX_ADDRESS_MIN = 0;
        public const int DMX_ADDRESS_MAX = 511;
        /// <summary>
        /// Each universe holds 512 channels, at addresses 0 to 511.
        /// </summary>
        public const int DMX_NB_CHANNELS = DMX_ADDRESS_MAX + 1;
        public const int DMX_SUBNET_NB_UNIVERSES = 16; //universes per subnet
        public const int DMX_NB_UNIVERSES = 32768; //15 bit universe address space
    }
}
