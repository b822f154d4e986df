using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Update;
/// <summary>
/// Parsing / resolution helpers over the <c>elm-versions.json</c> feed.
/// Apart from <see cref="FetchAsync"/>, every call works on an in-memory
/// <see cref="VersionHistoryResponse"/>. Each entry carries its
/// <c>channel</c> and version, and an upgrade is
/// <c>feed entry &gt; running build</c> (<see cref="BuildIdentity"/>).
/// </summary>
public static class UpdateFeed
{
    // Lenient, case-insensitive: ignore unknown fields (future feed-schema
    // additions) and accept either PascalCase or camelCase property names.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // HttpClient pools connections per instance. A 10 s ceiling so a stalled
    // background check can't hang a timer callback forever.
    private static readonly HttpClient s_http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Stable distribution channel tag.</summary>
    public const string StableChannel = "stable";

    /// <summary>Preview (pre-release) channel tag.</summary>
    public const string PreviewChannel = "preview";

    /// <summary>Distribution channel whose entries carry release notes.</summary>
    public const string NotesChannel = PreviewChannel;

    /// <summary>
    /// Parses <c>elm-versions.json</c> text into the feed model, or null for null/empty/whitespace
    /// text (callers treat null as "no version history available").
    /// </summary>
    public static VersionHistoryResponse Parse(string json)
    {
        // Whitespace-only text counts as absent too, so an empty CDN object or a blank cache file
        // reads as "no history" rather than a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Deserialize can itself return null, for the literal text "null"; callers already treat
        // null as "no history", so that case needs no special handling.
        return JsonSerializer.Deserialize<VersionHistoryResponse>(json, JsonOptions);
    }

    /// <summary>
    /// Lenient <see cref="Parse"/> that swallows malformed-JSON errors as null —
    /// for callers that don't care to tell "no feed" from "bad feed".
    /// </summary>
    public static VersionHistoryResponse TryParse(string json)
    {
        // Only JsonException is swallowed; any other exception from Parse still reaches the
        // caller.
        try
        {
            return Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches and parses the current feed from <see cref="UpdatePaths.FeedUrl"/>.
    /// </summary>
    public static async Task<VersionHistoryResponse> FetchAsync(CancellationToken ct = default)
    {
        string FEED_URL = UpdatePaths.FeedUrl;

        using HttpResponseMessage response = await s_http.GetAsync(FEED_URL, ct).ConfigureAwait(false);

        // 403/404 = feed not published yet: there is no version history
        // exposed -> null. Other failures propagate.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // A malformed feed body becomes null, the same as an unpublished feed, so an update check
        // sees "no history" rather than an exception.
        return TryParse(json);
    }

    /// <summary>
    /// The ordering identity of a feed entry — the build it denotes:
    /// version string parsed where well-formed, otherwise the release date
    /// (missing or unparseable fields → <see cref="BuildIdentity.IsValid"/> false).
    /// </summary>
    public static BuildIdentity IdentityOf(VersionHistoryEntry entry)
    {
        if (entry is null)
        {
            return default;
        }

        // A well-formed version takes precedence; the release date is consulted only when the
        // version string does not parse.
        if (BuildIdentity.TryParseVersion(entry.Version, out BuildIdentity fromVersion))
        {
            return fromVersion;
        }

        // Entries with neither a parseable version nor a parseable date yield default, which
        // IsValid reports false, so the callers skip them.
        return BuildIdentity.TryParseDate(entry.ReleaseDate, out BuildIdentity fromDate)
            ? fromDate
            : default;
    }

    /// <summary>
    /// Whether an entry's <c>channel</c> tag belongs to the
    /// <paramref name="targetChannel"/> channel — case-insensitive match of the
    /// whole tag or of its segment after the last <c>'-'</c>. An absent or empty
    /// entry channel never matches a requested channel.
    /// A null or empty <paramref name="targetChannel"/> matches everything
    /// (no channel filter requested).
    /// </summary>
    public static bool ChannelMatches(string entryChannel, string targetChannel)
    {
        // A null or empty target means no filtering was requested, so every entry passes, even one
        // with no channel tag.
        if (string.IsNullOrEmpty(targetChannel))
        {
            return true; // no filter
        }

        if (string.IsNullOrEmpty(entryChannel))
        {
            return false;
        }

        // An entry matches when the whole tag, or the segment after the LAST '-'
        // (the whole value when there is none), equals the target.
        string tag = entryChannel.Trim();
        if (tag.Equals(targetChannel, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the segment after the last dash is compared, so "win-x64-preview" matches "preview"
        // while "preview-old" does not.
        int dash = tag.LastIndexOf('-');
        string segment = dash >= 0 ? tag[(dash + 1)..] : tag;
        return segment.Equals(targetChannel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The newest entry of a channel by <see cref="IdentityOf"/> ordering,
    /// or null
    /// when the feed holds no entry of it (null/empty feed included).
    /// </summary>
    public static VersionHistoryEntry LatestForChannel(VersionHistoryResponse feed, string targetChannel)
    {
        IReadOnlyList<VersionHistoryEntry> entries = feed?.Versions;
        if (entries is null || entries.Count == 0)
        {
            return null;
        }

        VersionHistoryEntry best = null;
        // This default is never compared while best is still null, so it needs no sentinel value.
        BuildIdentity bestIdentity = default;

        foreach (VersionHistoryEntry entry in entries)
        {
            if (entry is null || !ChannelMatches(entry.Channel, targetChannel))
            {
                continue;
            }

            BuildIdentity identity = IdentityOf(entry);
            if (!identity.IsValid)
            {
                continue;
            }

            // Strictly greater, so when identities tie the first such entry in feed order is kept.
            if (best is null || identity.CompareTo(bestIdentity) > 0)
            {
                best = entry;
                bestIdentity = identity;
            }
        }

        return best;
    }

    /// <summary>
    /// Same-channel entries in <c>(lowerExclusive, upperInclusive]</c>, for the
    /// What's-new changelog — newest first.
    /// </summary>
    public static IReadOnlyList<VersionHistoryEntry> EntriesInRange(
        VersionHistoryResponse feed, BuildIdentity lowerExclusive, BuildIdentity upperInclusive, string channel)
    {
        // An empty list is returned, never null, so a changelog view can bind to it without a null
        // check.
        List<VersionHistoryEntry> result = [];

        IReadOnlyList<VersionHistoryEntry> entries = feed?.Versions;
        if (entries is null || entries.Count == 0)
        {
            return result;
        }

        foreach (VersionHistoryEntry entry in entries)
        {
            if (entry is null || !ChannelMatches(entry.Channel, channel))
            {
                continue;
            }

            BuildIdentity identity = IdentityOf(entry);
            // The bounds are half-open: the build already running (lowerExclusive) is left out and
            // the target (upperInclusive) is kept. With lower 1.2 and upper 1.4, 1.3 and 1.4 are
            // listed and 1.2 is not.
            if (identity.IsValid && identity.CompareTo(lowerExclusive) > 0 && identity.CompareTo(upperInclusive) <= 0)
            {
                result.Add(entry);
            }
        }

        // b is compared with a to sort newest first. Every identity in the list is valid, because
        // invalid ones were filtered out above.
        result.Sort((a, b) => IdentityOf(b).CompareTo(IdentityOf(a)));
        return result;
    }

    /// <summary>
    /// Is an upgrade available — the latest channel entry denotes a strictly
    /// newer build than <paramref name="running"/> — and is it not the
    /// version the user explicitly skipped? Returns the resolved latest
    /// entry too (null when none).
    /// </summary>
    public static bool IsUpdateAvailable(
        VersionHistoryResponse feed,
        BuildIdentity running,
        string channel,
        string skipVersion,
        out VersionHistoryEntry latest)
    {
        latest = LatestForChannel(feed, channel);
        if (latest is null)
        {
            return false;
        }

        // The skip check is trimmed and case-insensitive on the raw version text, so skipping
        // "1.4.0" hides only that exact build. A newer release reappears as an update.
        if (!string.IsNullOrWhiteSpace(skipVersion) &&
            string.Equals(latest.Version?.Trim(), skipVersion.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // This is strictly greater, so a feed whose latest entry equals the running build reports
        // no update.
        return IdentityOf(latest).CompareTo(running) > 0;
    }
}
