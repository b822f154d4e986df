/*
 * Records that System.Text.Json reads from a version history feed. The response holds a list of
 * entries, each with an optional ReleaseNotes whose feature, improvement and fix lists are read
 * through NoteEntryListConverter. WhatsNewDecision carries the entries chosen for display and the
 * version to record as last shown.
 */
using System.Text.Json.Serialization;
namespace ELM.Model.Update;
public sealed record VersionHistoryEntry(
    [property: JsonPropertyName("version")] string Version = "",
    [property: JsonPropertyName("channel")] string Channel = "",
    [property: JsonPropertyName("releaseDate")] string ReleaseDate = "",
    [property: JsonPropertyName("releaseNotes")] ReleaseNotes? ReleaseNotes = null,
    [property: JsonPropertyName("showPopup")] bool ShowPopup = false,
    [property: JsonPropertyName("testingNotes")] TestingNotes? TestingNotes = null,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags = null)
{
    /// <summary>
    /// Not serialized; true only when Tags is non-null and holds at least one item.
    /// </summary>
    [JsonIgnore]
    public bool HasTags => Tags is { Count: > 0 };
}
public sealed record ReleaseNotes(
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("features")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Features,
    [property: JsonPropertyName("improvements")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Improvements,
    [property: JsonPropertyName("fixes")]
    [property: JsonConverter(typeof(NoteEntryListConverter))] IReadOnlyList<NoteEntry> Fixes,
    [property: JsonPropertyName("image")] string? Image = null)
{
        /// <summary>
        /// Summary and Image are not counted; true when any one of the three lists is non-null and
        /// non-empty.
        /// </summary>
        public bool HasContent => Features is { Count: > 0 } || Improvements is { Count: > 0 } || Fixes is { Count: > 0 };
        public bool HasImage => !string.IsNullOrWhiteSpace(Image);
}
public sealed record VersionHistoryResponse([property: JsonPropertyName("versions")] IReadOnlyList<VersionHistoryEntry> Versions);
public sealed record WhatsNewDecision(IReadOnlyList<VersionHistoryEntry> Entries, string? AdvanceLastShownTo)
{
    /// <summary>
    /// Shared empty result with no version to advance to, used whenever nothing should be shown.
    /// </summary>
    public static readonly WhatsNewDecision Nothing = new([], null);
    public bool HasEntries => Entries.Count > 0;
}
