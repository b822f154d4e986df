/*
 * Immutable-style data holders describing a pixel controller and its physical outputs. A
 * controller spec carries identity, model, network address, protocol, optional port and
 * universes-per-port counts, and a read-only list of output specs. Each output spec gives its
 * output number, the universes it uses, pixel and string counts, and an optional channel order,
 * bit depth and pixel IC. Both constructors are internal, so instances can only be created inside
 * the same assembly, and every property is get-only and set once in the constructor.
 */
using System.Collections.Generic;

namespace ELM.Model.PixelDesigner
{
    /// <summary>Controller and its physical outputs.</summary>
    public sealed class PixelDesignerControllerSpec
    {
        internal PixelDesignerControllerSpec(int position, string id, string name, string model, string sku, string ip,
            StripFixture.EDMXUniverseType protocol, int? ports, int? universesPerPort,
            IReadOnlyList<PixelDesignerOutputSpec> outputs)
        {
            Position = position; Id = id; Name = name; Model = model; Sku = sku; Ip = ip;
            Protocol = protocol; Ports = ports; UniversesPerPort = universesPerPort; Outputs = outputs;
        }
        public int Position { get; }
        public string Id { get; }
        public string Name { get; }
        public string Model { get; }
        public string Sku { get; }
        public string Ip { get; }
        public StripFixture.EDMXUniverseType Protocol { get; }
        /// <summary>
        /// Ports and UniversesPerPort are nullable, so a controller can be described without them
        /// and callers must check for null before using either count.
        /// </summary>
        public int? Ports { get; }
        public int? UniversesPerPort { get; }
        public IReadOnlyList<PixelDesignerOutputSpec> Outputs { get; }
    }
    /// <summary>One physical DMX output with its universes and pixel and string counts.</summary>
    public sealed class PixelDesignerOutputSpec
    {
        internal PixelDesignerOutputSpec(int output, IReadOnlyList<int> universes, int pixelCount, int stringCount,
            StripFixture.ELEDType? channelOrder, StripFixture.EBitDepth? bitDepth, string pixelIc)
        {
            Output = output; Universes = universes; PixelCount = pixelCount; StringCount = stringCount;
            ChannelOrder = channelOrder; BitDepth = bitDepth; PixelIc = pixelIc;
        }
        public int Output { get; }
        /// <summary>
        /// The list reference is stored as passed, and one output may span several universes.
        /// </summary>
        public IReadOnlyList<int> Universes { get; }
        public int PixelCount { get; }
        public int StringCount { get; }
        public StripFixture.ELEDType? ChannelOrder { get; }
        public StripFixture.EBitDepth? BitDepth { get; }
        public string PixelIc { get; }
    }
}
