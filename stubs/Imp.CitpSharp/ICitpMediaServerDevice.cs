// Stands in for CitpSharp's media server device contract: what the host program hands the CITP/MSEX service.
namespace Imp.CitpSharp
{
    /// <summary>
    /// The media server the service describes to lighting consoles: identity, layers, libraries, thumbnails and
    /// video sources.
    /// </summary>
    public interface ICitpMediaServerDevice
    {
        Guid Uuid { get; }
        string PeerName { get; }
        string ProductName { get; }
        int ProductVersionMajor { get; }
        int ProductVersionMinor { get; }
        int ProductVersionBugfix { get; }
        IEnumerable<MsexImageFormat> SupportedThumbnailFormats { get; }
        IEnumerable<ICitpMediaServerLayer> Layers { get; }
        IReadOnlyDictionary<int, CitpVideoSourceInformation> VideoSources { get; }

        IEnumerable<CitpElementLibraryUpdatedInformation> GetLibraryUpdateMessages();
        IEnumerable<CitpElementLibraryInformation> GetElementLibraryInformation(MsexLibraryType libraryType, MsexLibraryId? parentLibraryId, IEnumerable<byte> libraryIndices);
        IEnumerable<CitpMediaInformation> GetMediaElementInformation(MsexId libraryId, IEnumerable<byte> elementNumbers);
        IEnumerable<CitpEffectInformation> GetEffectElementInformation(MsexId libraryId, IEnumerable<byte> elementNumbers);
        IEnumerable<CitpGenericInformation> GetGenericElementInformation(MsexLibraryType libraryType, MsexLibraryId libraryId, IEnumerable<byte> elementNumbers);
        IEnumerable<Tuple<MsexId, CitpImage>> GetElementLibraryThumbnails(CitpImageRequest request, MsexLibraryType libraryType, IEnumerable<MsexId> libraryIds);
        IEnumerable<Tuple<byte, CitpImage>> GetElementThumbnails(CitpImageRequest request, MsexLibraryType libraryType, MsexId libraryId, IEnumerable<byte> elementNumbers);
        CitpImage GetVideoSourceFrame(int sourceId, CitpImageRequest request);
    }

    /// <summary>A DMX controlled layer, as LSta reports it.</summary>
    public interface ICitpMediaServerLayer
    {
        CitpDmxConnectionString DmxSource { get; }
        int PhysicalOutput { get; }
        MsexLibraryType MediaLibraryType { get; }
        int MediaLibraryIndex { get; }
        MsexLibraryId MediaLibraryId { get; }
        int MediaIndex { get; }
        string MediaName { get; }
        uint MediaFrame { get; }
        uint MediaNumFrames { get; }
        int MediaFps { get; }
        MsexLayerStatusFlags LayerStatusFlags { get; }
    }
}
