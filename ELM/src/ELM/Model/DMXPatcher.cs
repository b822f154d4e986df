/*
 * Gives each LED of a fixture its DMX address, in order, from a Config. It starts at the
 * configured universe and address, and for every LED it advances by the larger of the LED's
 * channel footprint and the address offset. It moves to the next universe when an LED would not
 * fit, or after every breakUniverseAfter LEDs, and it throws DMXFullException once the universe
 * count passes the DMX limit. The footprint comes from nbChannelsFor, which asks LedTypeTable for
 * the LED type and bit depth.
 */
using ELM.Model.Output;
using ELM.View;

namespace ELM.Model
{
    public class DMXPatcher
    {
        public class DMXFullException : System.Exception
        {
            /// <summary>
            /// The number shown is the 1-based number of the LED that could not be placed.
            /// </summary>
            public DMXFullException(int led) : base(Localizer.T("Info.DMXFull", "At LED {0}", led))
            {
            }
        }

        public const ushort MaxChannelsPerLED = 10;

        public DMXAddress[] computeAddresses(Config config, out int lastUniverse, out int lastAddress)
        {
            //some checks first
            int currentUniverse = config.startUniverse;
            int currentAddress = config.startAddress;

            // A negative start address counts back from the end of the previous universe. For
            // example, universe 3 with address -10 becomes universe 2, address 502. In universe 0
            // there is no previous universe, so it falls back to 0/0.
            if (currentAddress < 0)
            {
                //start in previous universe
                currentUniverse--;
                if (currentUniverse >= 0)
                {
                    currentAddress = DMX.DMX_NB_CHANNELS + currentAddress;
                }
                else //revert to universe 0 and address 0
                {
                    currentUniverse = 0;
                    currentAddress = 0;
                }
            }

            // Both values are non-negative at this point, so the casts to ushort keep them as they
            // are.
            ushort universeCounter = (ushort)currentUniverse; //current universe
            ushort addressCounter = (ushort)currentAddress; //current address
            int breakUniverseCounter = 0;
            ushort nbChannelsPerLed = nbChannelsFor(config.ledType, config.bitDepth);
            ushort addressOffset = (ushort)config.addressOffset;

            DMXAddress[] r = new DMXAddress[config.nbLeds];
            for (int ledIndex = 0; ledIndex < config.nbLeds; ledIndex++)
            {
                // Wraps when the LED's last channel would pass 511. For example, a 3-channel LED
                // at address 510 needs 510 + 3 = 513 > 512, so it starts the next universe at
                // startAddressInNextUniverse.
                if (addressCounter + nbChannelsPerLed > DMX.DMX_NB_CHANNELS)
                {
                    //wrap current address
                    addressCounter = (ushort)config.startAddressInNextUniverse;
                    universeCounter++;
                }
                else
                {
                    // The break count is only checked when no overflow wrap happened. The counter
                    // is reset only here, so after an overflow wrap it keeps counting from its
                    // earlier value. With breakUniverseAfter = 170, LEDs 0 to 169 share a universe
                    // and LED 170 starts the next one.
                    if (config.breakUniverseAfter > 0)
                    {
                        if (breakUniverseCounter == config.breakUniverseAfter)
                        {
                            addressCounter = (ushort)config.startAddressInNextUniverse;
                            universeCounter++;
                            breakUniverseCounter = 0;
                        }
                    }
                }

                // The check runs after any wrap, so the throw happens at the first LED that would
                // land past universe 32767.
                if (universeCounter >= DMX.DMX_NB_UNIVERSES)
                    throw new DMXFullException(ledIndex + 1);

                r[ledIndex] = new DMXAddress(universeCounter, addressCounter);
                // A step of Max(footprint, offset) means an offset smaller than the footprint has
                // no effect. An offset of 4 with 3-channel LEDs leaves one unused channel between
                // LEDs.
                addressCounter += (ushort)System.Math.Max(nbChannelsPerLed, addressOffset);

                breakUniverseCounter++;
            }

            lastUniverse = universeCounter;
            // The last address is the final channel used by the last LED: an LED at 509 with 3
            // channels gives 511. With zero LEDs it reports the adjusted start address.
            lastAddress = r.Length > 0 ? r[r.Length - 1].Address + nbChannelsPerLed - 1 : addressCounter;

            return r;
        }

        /// <summary>
        /// The 8-bit depth is the default footprint for a type.
        /// </summary>
        public static ushort nbChannelsFor(StripFixture.ELEDType type)
        {
            return nbChannelsFor(type, StripFixture.EBitDepth.Bit8);
        }

        /// <summary>
        /// How many DMX channels does this fixture type use per pixel at this
        /// bit depth.
        /// </summary>
        public static ushort nbChannelsFor(
            StripFixture.ELEDType type,
            StripFixture.EBitDepth bitDepth
        )
        {
            return LedTypeTable.FootprintOf(type, bitDepth);
        }

        /// <summary>
        /// Everything the patcher needs for one fixture: the LED type, the bit
        /// depth, how many LEDs it holds and the address layout.
        /// </summary>
        public class Config
        {
            public StripFixture.ELEDType ledType;
            public StripFixture.EBitDepth bitDepth = StripFixture.EBitDepth.Bit8;
            public int nbLeds;
            public int startUniverse;
            public int startAddress;
            public int addressOffset;
            public int startAddressInNextUniverse;
            public int breakUniverseAfter;
        }
    }
}
