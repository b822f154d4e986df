// Stands in for CitpSharp's MSEX information records: libraries, media elements, video sources, images and requests.
namespace Imp.CitpSharp
{
    /// <summary>One element library, as ELIn describes it.</summary>
    public class CitpElementLibraryInformation
    {
        public MsexLibraryId Id { get; set; }
        /// <summary>The library number MSEX 1.0 clients use.</summary>
        public byte Number { get; set; }
        public uint SerialNumber { get; set; }
        public byte DmxRangeMin { get; set; }
        public byte DmxRangeMax { get; set; }
        public string Name { get; set; }
        public ushort LibraryCount { get; set; }
        public ushort ElementCount { get; set; }
    }

    /// <summary>One media element, as MEIn describes it.</summary>
    public class CitpMediaInformation
    {
        public byte ElementNumber { get; set; }
        public uint SerialNumber { get; set; }
        public byte DmxRangeMin { get; set; }
        public byte DmxRangeMax { get; set; }
        public string Name { get; set; }
        public DateTime MediaVersionTimestamp { get; set; }
        public ushort MediaWidth { get; set; }
        public ushort MediaHeight { get; set; }
        /// <summary>In frames.</summary>
        public uint MediaLength { get; set; }
        public byte MediaFps { get; set; }
    }

    /// <summary>One video source, as VSrc describes it.</summary>
    public class CitpVideoSourceInformation
    {
        public int SourceIdentifier { get; set; }
        public string SourceName { get; set; }
        /// <summary>255 when the source is no physical output.</summary>
        public byte PhysicalOutput { get; set; }
        public byte LayerNumber { get; set; }
        public MsexVideoSourcesFlags Flags { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
    }

    /// <summary>An ELUp notice that a library changed; this stand-in's service sends none.</summary>
    public class CitpElementLibraryUpdatedInformation
    {
    }

    /// <summary>An effect element (EEIn); this stand-in's service serves media libraries only.</summary>
    public class CitpEffectInformation
    {
    }

    /// <summary>A generic element (GLEI); this stand-in's service serves media libraries only.</summary>
    public class CitpGenericInformation
    {
    }

    /// <summary>What a client asked an image (thumbnail or stream frame) to be.</summary>
    public class CitpImageRequest
    {
        public CitpImageRequest(int frameWidth, int frameHeight, MsexImageFormat format, bool isPreserveAspectRatio, bool isBgrOrder)
        {
            FrameWidth = frameWidth;
            FrameHeight = frameHeight;
            Format = format;
            IsPreserveAspectRatio = isPreserveAspectRatio;
            IsBgrOrder = isBgrOrder;
        }

        public int FrameWidth { get; }
        public int FrameHeight { get; }
        public MsexImageFormat Format { get; }
        public bool IsPreserveAspectRatio { get; }
        /// <summary>RGB8 pixels go out blue first to MSEX 1.0 and 1.1 clients.</summary>
        public bool IsBgrOrder { get; }
    }

    /// <summary>An encoded image answering a request.</summary>
    public class CitpImage
    {
        public CitpImage(CitpImageRequest request, byte[] data, int actualWidth, int actualHeight)
        {
            Request = request;
            Data = data;
            ActualWidth = actualWidth;
            ActualHeight = actualHeight;
        }

        public CitpImageRequest Request { get; }
        public byte[] Data { get; }
        public int ActualWidth { get; }
        public int ActualHeight { get; }
    }
}
