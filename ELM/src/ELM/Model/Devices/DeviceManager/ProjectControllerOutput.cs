using System.Collections.Generic;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// One pixel output of a controller: the universe span it claims, its pixel and string counts, the
    /// colour order, bit depth and driver IC.
    /// </summary>
    public sealed class ProjectControllerOutput
    {
        public ProjectControllerOutput(
            int output,
            IReadOnlyList<int> universes,
            int pixelCount,
            int stringCount,
            string channelOrder,
            int bitDepth,
            string pixelIc)
        {
            Output = output;
            // A null universe list becomes empty, so the output then claims nothing.
            Universes = universes ?? [];
            PixelCount = pixelCount;
            StringCount = stringCount;
            ChannelOrder = channelOrder ?? "";
            BitDepth = bitDepth;
            PixelIc = pixelIc ?? "";
        }

        /// <summary>Controller output number.</summary>
        public int Output { get; }

        /// <summary>Universes the output claims.</summary>
        public IReadOnlyList<int> Universes { get; }

        /// <summary>Pixel nodes on the output.</summary>
        public int PixelCount { get; }

        /// <summary>String count on the output.</summary>
        public int StringCount { get; }

        /// <summary>Colour channel order ("" when unknown).</summary>
        public string ChannelOrder { get; }

        /// <summary>Bits per channel.</summary>
        public int BitDepth { get; }

        /// <summary>Driver IC name ("" when unset).</summary>
        public string PixelIc { get; }
    }
}
