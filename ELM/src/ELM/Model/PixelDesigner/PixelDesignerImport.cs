using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ELM.Model.PixelDesigner
{
    /// <summary>Immutable result of reading a Pixel Designer export.</summary>
    public sealed class PixelDesignerReadResult
    {
        /// <summary>
        /// Private so that only Ok and Fail can build a result. This keeps Design null exactly when
        /// the read failed.
        /// </summary>
        private PixelDesignerReadResult(PixelDesignerValidatedDesign design, IReadOnlyList<string> errors)
        {
            Design = design;
            Errors = errors;
        }
        /// <summary>The validated project, or null when reading failed.</summary>
        public PixelDesignerValidatedDesign Design { get; }
        /// <summary>Structural problems the reader could not reconcile. Empty on success.</summary>
        public IReadOnlyList<string> Errors { get; }
        /// <summary>True when the document yielded a valid design.</summary>
        public bool IsValid => Design != null;
        /// <summary>
        /// A success always carries an empty error list, never null. On success, callers can
        /// therefore check either IsValid or Errors.Count.
        /// </summary>
        internal static PixelDesignerReadResult Ok(PixelDesignerValidatedDesign design) =>
            new PixelDesignerReadResult(design, System.Array.Empty<string>());
        /// <summary>
        /// Calling Fail with no arguments gives an invalid result whose error list is empty. Test
        /// IsValid, not Errors.Count, to detect failure.
        /// </summary>
        internal static PixelDesignerReadResult Fail(params string[] errors) =>
            new PixelDesignerReadResult(null, errors);
    }

    /// <summary>A fully validated Pixel Designer project: every string resolved against its controller and carrying a world-space point chain in mm.</summary>
    public sealed class PixelDesignerValidatedDesign
    {
        public PixelDesignerValidatedDesign(string designRef, string name, IReadOnlyList<PixelDesignerValidatedString> strings, IReadOnlyList<PixelDesignerValidatedController> controllers = null)
        {
            Ref = designRef;
            Name = name;
            Strings = strings;
            // A missing controller list becomes an empty one, so consumers can enumerate
            // Controllers without a null check.
            Controllers = controllers ?? System.Array.Empty<PixelDesignerValidatedController>();
            // The design has depth when its pixels do not all share one Z value.
            List<double> zs = strings.SelectMany(a => a.PointsMm).Select(a => a.Z).ToList();
            // Example: Z values 0, 0 and 5 give true; all zeros give false. The Count check stops
            // Max and Min from running on an empty sequence, where they would throw. Strings and
            // every PointsMm must be non-null. Is3D is computed once here and never recomputed.
            Is3D = zs.Count > 0 && zs.Max() > zs.Min();
        }
        /// <summary>The design's own identifier.</summary>
        public string Ref { get; }
        public string Name { get; }
        public IReadOnlyList<PixelDesignerValidatedString> Strings { get; }
        /// <summary>Declared controllers, including ones wired but carrying no string.</summary>
        public IReadOnlyList<PixelDesignerValidatedController> Controllers { get; }
        public bool Is3D { get; }
        /// <summary>
        /// Sums each string's declared PixelCount, which is not necessarily the length of its
        /// PointsMm.
        /// </summary>
        public int PixelCount => Strings.Sum(a => a.PixelCount);
    }

    /// <summary>A string after cross-reference resolution: it knows which controller it is wired to and which universe it occupies.</summary>
    public sealed class PixelDesignerValidatedString
    {
        /// <summary>
        /// Stores every argument as given, with no range or cross-checking. Validation has to
        /// happen before construction.
        /// </summary>
        public PixelDesignerValidatedString(string id, string name, string group, string controllerId, string controllerName, string controllerIp, int? output, StripFixture.ELEDType ledType, StripFixture.EBitDepth bitDepth, StripFixture.EDMXUniverseType protocol, int nativeUniverse, int address, int pixelsPerUniverse, bool isPolyline, int pixelCount, IReadOnlyList<Point3D> pointsMm)
        {
            Id = id; Name = name; Group = group;
            ControllerId = controllerId; ControllerName = controllerName; ControllerIp = controllerIp;
            Output = output; LedType = ledType; BitDepth = bitDepth; Protocol = protocol;
            NativeUniverse = nativeUniverse; Address = address; PixelsPerUniverse = pixelsPerUniverse;
            IsPolyline = isPolyline; PixelCount = pixelCount; PointsMm = pointsMm;
        }
        public string Id { get; }
        public string Name { get; }
        public string Group { get; }
        public string ControllerId { get; }
        /// <summary>Label of the wired controller.</summary>
        public string ControllerName { get; }
        public string ControllerIp { get; }
        public int? Output { get; }
        public StripFixture.ELEDType LedType { get; }
        public StripFixture.EBitDepth BitDepth { get; }
        public StripFixture.EDMXUniverseType Protocol { get; }
        public int NativeUniverse { get; }
        public int Address { get; }
        public int PixelsPerUniverse { get; }
        public bool IsPolyline { get; }
        public int PixelCount { get; }
        /// <summary>Pixel world positions in millimetres.</summary>
        public IReadOnlyList<Point3D> PointsMm { get; }
    }

    /// <summary>A controller as the user declared it, independent of whether any string terminates on it.</summary>
    public sealed class PixelDesignerValidatedController
    {
        public PixelDesignerValidatedController(string id, string name, string model, string sku, string ip, StripFixture.EDMXUniverseType? inputProtocol, int? ports, int? universesPerPort, IReadOnlyList<PixelDesignerDeclaredOutput> declaredOutputs)
        {
            Id = id; Name = name; Model = model; Sku = sku; Ip = ip;
            InputProtocol = inputProtocol; Ports = ports; UniversesPerPort = universesPerPort; DeclaredOutputs = declaredOutputs;
        }
        public string Id { get; }
        public string Name { get; }
        public string Model { get; }
        public string Sku { get; }
        public string Ip { get; }
        /// <summary>Protocol feeding the controller; null when none was declared.</summary>
        public StripFixture.EDMXUniverseType? InputProtocol { get; }
        public int? Ports { get; }
        /// <summary>How many DMX universes one physical port carries.</summary>
        public int? UniversesPerPort { get; }
        public IReadOnlyList<PixelDesignerDeclaredOutput> DeclaredOutputs { get; }
    }

    /// <summary>One entry of a controller's declared output map.</summary>
    public sealed class PixelDesignerDeclaredOutput
    {
        public PixelDesignerDeclaredOutput(int output, string pixelIc, int pixelCount, int startUniverse, int universeCount, StripFixture.ELEDType? channelOrder, StripFixture.EBitDepth? bitDepth)
        {
            Output = output;
            // An empty IC name is normalised to null, so consumers only need to test for null.
            PixelIc = string.IsNullOrEmpty(pixelIc) ? null : pixelIc;
            PixelCount = pixelCount;
            StartUniverse = startUniverse;
            UniverseCount = universeCount;
            ChannelOrder = channelOrder;
            BitDepth = bitDepth;
        }
        public int Output { get; }
        /// <summary>Pixel driver IC named on the output; null when it was left empty.</summary>
        public string PixelIc { get; }
        public int PixelCount { get; }
        public int StartUniverse { get; }
        public int UniverseCount { get; }
        /// <summary>Channel order this output was wired for; null when the output was left unset.</summary>
        public StripFixture.ELEDType? ChannelOrder { get; }
        public StripFixture.EBitDepth? BitDepth { get; }
    }
}
