// Stands in for CitpSharp's MSEX value types: library types and IDs, image formats, layer and video source flags (CITP/MSEX 1.0-1.2).
namespace Imp.CitpSharp
{
    /// <summary>MSEX element library types.</summary>
    public enum MsexLibraryType : byte
    {
        MEDIA = 1,
        EFFECTS = 2,
        CUES = 3,
        CROSSFADES = 4,
        MASKS = 5,
        BLEND_PRESETS = 6,
        EFFECT_PRESETS = 7,
        IMAGE_PRESETS = 8,
        MESHES = 9,
    }

    /// <summary>Image formats of thumbnails and stream frames; Jpeg and Png name the same formats as JPEG and PNG.</summary>
    public enum MsexImageFormat
    {
        /// <summary>Raw 24 bit pixels ("RGB8").</summary>
        BMP,
        JPEG,
        PNG,
        Jpeg = JPEG,
        Png = PNG,
    }

    /// <summary>LSta layer status flags.</summary>
    [Flags]
    public enum MsexLayerStatusFlags : uint
    {
        isEmpty = 0x0000,
        isPlaying = 0x0001,
        isPlayingReverse = 0x0002,
        isLooping = 0x0004,
        isBouncing = 0x0008,
        isRandom = 0x0010,
        isPaused = 0x0020,
    }

    /// <summary>VSrc video source flags.</summary>
    [Flags]
    public enum MsexVideoSourcesFlags : ushort
    {
        None = 0x0000,
        WithoutEffects = 0x0001,
    }

    /// <summary>
    /// A library's place in the MSEX 1.1+ library tree: the level (0 root to 3) and the number at each sub level.
    /// </summary>
    public readonly struct MsexLibraryId : IEquatable<MsexLibraryId>
    {
        public MsexLibraryId(byte level, byte subLevel1, byte subLevel2, byte subLevel3)
        {
            Level = level;
            SubLevel1 = subLevel1;
            SubLevel2 = subLevel2;
            SubLevel3 = subLevel3;
        }

        public byte Level { get; }
        public byte SubLevel1 { get; }
        public byte SubLevel2 { get; }
        public byte SubLevel3 { get; }

        public bool Equals(MsexLibraryId other) => Level == other.Level && SubLevel1 == other.SubLevel1 && SubLevel2 == other.SubLevel2 && SubLevel3 == other.SubLevel3;

        public override bool Equals(object obj) => obj is MsexLibraryId o && Equals(o);

        public override int GetHashCode() => HashCode.Combine(Level, SubLevel1, SubLevel2, SubLevel3);

        public override string ToString() => Level + "/" + SubLevel1 + "/" + SubLevel2 + "/" + SubLevel3;
    }

    /// <summary>
    /// How a request names a library: by number (MSEX 1.0) or by library ID (MSEX 1.1 and later).
    /// </summary>
    public readonly struct MsexId : IEquatable<MsexId>
    {
        public MsexId(byte libraryNumber)
        {
            LibraryNumber = libraryNumber;
            LibraryId = null;
        }

        public MsexId(MsexLibraryId libraryId)
        {
            LibraryNumber = null;
            LibraryId = libraryId;
        }

        public byte? LibraryNumber { get; }

        public MsexLibraryId? LibraryId { get; }

        public bool Equals(MsexId other) => LibraryNumber == other.LibraryNumber && Nullable.Equals(LibraryId, other.LibraryId);

        public override bool Equals(object obj) => obj is MsexId o && Equals(o);

        public override int GetHashCode() => HashCode.Combine(LibraryNumber, LibraryId);
    }

    /// <summary>
    /// A CITP DMX connection string: where a layer's DMX control comes from ("ArtNet/net/universe/channel",
    /// "BSRE1.31/universe/channel"). The default value names no source.
    /// </summary>
    public readonly struct CitpDmxConnectionString
    {
        private readonly string m_value;

        private CitpDmxConnectionString(string value)
        {
            m_value = value;
        }

        public static CitpDmxConnectionString FromArtNet(int net, int universe, int channel)
        {
            return new CitpDmxConnectionString(FormattableString.Invariant($"ArtNet/{net}/{universe}/{channel}"));
        }

        public static CitpDmxConnectionString FromBsre131(int universe, int channel)
        {
            return new CitpDmxConnectionString(FormattableString.Invariant($"BSRE1.31/{universe}/{channel}"));
        }

        public override string ToString() => m_value ?? "";
    }
}
