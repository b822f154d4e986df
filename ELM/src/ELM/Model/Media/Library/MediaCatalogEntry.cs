using ELM.Model.Media.Anim;

namespace ELM.Model.Media.Library {
    /// <summary>What a catalog entry *is* — each kind is resolved differently on apply.</summary>
    public enum MediaEntryKind {
        /// <summary>A single built-in animation type (e.g. Plain, Pulse).</summary>
        BasicAnimation,
        /// <summary>A GLSL shader, identified by its file name.</summary>
        Shader,
        /// <summary>A launcher tile that opens a child dialog (camera, NDI, etc.). Resolved by tag.</summary>
        Launcher,
        /// <summary>The "Any Media File" tile, which opens the file browser.</summary>
        FileDialog,
    }

    /// <summary>
    /// One searchable entry in the media picker: a single animation, shader, or launcher.
    ///
    /// Everything is resolved when the catalog is *built*, not on every keystroke.
    /// <see cref="DisplayName"/>, <see cref="InvariantName"/> and <see cref="GroupDisplayName"/>
    /// are plain strings; the <see cref="SearchText"/> corpus is pre-lowercased.
    /// </summary>
    public sealed class MediaCatalogEntry {
        /// <summary>
        /// The kind decides how the entry is applied; only the field that matches it (LauncherTag,
        /// AnimationType or Id) is meaningful.
        /// </summary>
        public MediaEntryKind Kind { get; init; }

        /// <summary>Stable identity, independent of display language: the launcher tag,
        /// the animation type name, or the shader file name.</summary>
        public string Id { get; init; }

        /// <summary>Language-specific label shown to the user. Never use this for matching;
        /// use <see cref="Id"/>.</summary>
        public string DisplayName { get; init; }
        /// <summary>Language-neutral label (English). Search also checks this.</summary>
        public string InvariantName { get; init; }

        /// <summary>
        /// Sections are ordered by the numeric value of Group, which comes from the enum
        /// declaration order.
        /// </summary>
        public MediaGroup Group { get; init; }
        /// <summary>The group's display name, stored per entry so the view can section without a lookup.</summary>
        public string GroupDisplayName { get; init; }

        /// <summary>For <see cref="MediaEntryKind.Shader"/>: 3D/volumetric badge.</summary>
        public bool Is3D { get; init; }
        /// <summary>For <see cref="MediaEntryKind.Shader"/>: audio-reactive badge.</summary>
        public bool IsAudioReactive { get; init; }
        /// <summary>For <see cref="MediaEntryKind.Shader"/>: lives in the user's shader folder.</summary>
        public bool IsCustom { get; init; }

        /// <summary>
        /// When true the entry opens a child dialog to configure its source (camera,
        /// NDI, test pattern...) instead of being applied immediately.
        /// </summary>
        public bool NeedsDialog { get; init; }

        /// <summary>
        /// Kind-specific dispatch tag. For launchers this is the launcher's tag;
        /// -1 otherwise.
        /// </summary>
        public int LauncherTag { get; init; } = -1;

        /// <summary>For <see cref="MediaEntryKind.BasicAnimation"/>: which animation to create.</summary>
        public AnimationMediaSource.EAnimation AnimationType { get; init; } = AnimationMediaSource.EAnimation.invalid;

        /// <summary>
        /// Lowercased search corpus: display name + invariant name + tags + credit +
        /// group + spelling aliases, joined.
        /// Precomputed so a keystroke is just a Contains() over pre-lowercased text.
        /// </summary>
        public string SearchText { get; init; }

        /// <summary>
        /// Used for debugging only. It prints the enum name of the group, not its localized name.
        /// </summary>
        public override string ToString() => Group + " / " + DisplayName;
    }
}
