/*
 * Decides which release notes to show after an update. It reads a marker file holding the
 * installed version, loads the version history feed, and looks for a feed entry whose normalized
 * version equals the marker's. On a match the marker is deleted and the decision lists popup
 * entries: either every entry from the last shown version up to the matched one, or only the
 * matched entry. The matched version is returned as the one to record as last shown. Without a
 * match the marker is kept for up to seven days so that a later check can retry.
 */
using System.IO;
namespace ELM.Model.Update;
public sealed class WhatsNewService
{
    private static readonly TimeSpan MaxMatchWait = TimeSpan.FromDays(7);
    private readonly string _markerPath;
    private readonly Func<CancellationToken, Task<VersionHistoryResponse?>> _feedLoader;
    public WhatsNewService() : this(UpdatePaths.PendingWhatsNewMarkerPath, DefaultFeedLoader) { }
    /// <summary>
    /// The marker path and feed loader are injectable; the public constructor uses
    /// UpdatePaths.PendingWhatsNewMarkerPath and UpdateFeed.FetchAsync.
    /// </summary>
    internal WhatsNewService(string markerPath, Func<CancellationToken, Task<VersionHistoryResponse?>> feedLoader)
    {
        _markerPath = markerPath;
        _feedLoader = feedLoader;
    }

    public async Task<WhatsNewDecision> CheckAsync(string? lastShownVersion = null, CancellationToken ct = default)
    {
        string normalized;
        DateTime markerWritten;
        string raw;
        try
        {
            // A missing or unreadable marker yields Nothing, and an unreadable marker is not
            // deleted here.
            if (!File.Exists(_markerPath)) return WhatsNewDecision.Nothing;
            raw = File.ReadAllText(_markerPath).Trim();
            markerWritten = File.GetLastWriteTimeUtc(_markerPath);
        }
        catch { return WhatsNewDecision.Nothing; }
        normalized = NormalizeVersion(raw);
        // A marker that normalizes to empty can never match a feed entry, so it is removed at
        // once.
        if (string.IsNullOrEmpty(normalized))
        {
            TryDeleteMarker();
            return WhatsNewDecision.Nothing;
        }

        VersionHistoryResponse? feed;
        try
        {
            feed = await _feedLoader(ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed feed load is treated as no match, so the marker survives for a later retry.
            feed = null;
        }
        var matched = feed?.Versions?.FirstOrDefault(v => v is not null && NormalizeVersion(v.Version) == normalized);
        if (matched is not null)
        {
            TryDeleteMarker();
            var matchedIdentity = UpdateFeed.IdentityOf(matched);
            IReadOnlyList<VersionHistoryEntry> entries;
            // The range path runs only when the matched identity is valid, lastShownVersion
            // parses, and that floor is strictly older than the match. Otherwise only the matched
            // entry is considered.
            if (matchedIdentity.IsValid &&
                BuildIdentity.TryParseVersion(lastShownVersion, out var floor) &&
                floor.CompareTo(matchedIdentity) < 0)
            {
                entries = UpdateFeed
                    .EntriesInRange(feed!, floor, matchedIdentity, awe.jlw(98752))
                    .Where(e => e.ShowPopup)
                    .ToList();
            }
            else
            {
                entries = matched.ShowPopup ? new[] { matched } : Array.Empty<VersionHistoryEntry>();
            }

            return new WhatsNewDecision(entries, matched.Version);
        }
        // The marker time is UTC, so an unmatched marker older than seven days is dropped and a
        // newer one is kept.
        if (DateTime.UtcNow - markerWritten > MaxMatchWait) TryDeleteMarker();
        return WhatsNewDecision.Nothing;
    }

    /// <summary>
    /// Trims the input and drops a one-character prefix matched ignoring case. It cuts everything
    /// from '+' on, keeps the part from '-' unchanged, and strips leading zeros from all-digit core
    /// parts; an all-zero part is replaced by a fixed string. For '1.02.3-rc+7', '+7' is removed,
    /// '-rc' is kept and '02' becomes '2'.
    /// </summary>
    internal static string NormalizeVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return string.Empty;
        var value = version.Trim();
        if (value.StartsWith(awe.jlw(160592), StringComparison.OrdinalIgnoreCase)) value = value[1..];
        var plus = value.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0) value = value[..plus];
        var dash = value.IndexOf('-', StringComparison.Ordinal);
        var core = dash >= 0 ? value[..dash] : value;
        var preRelease = dash >= 0 ? value[dash..] : string.Empty;
        var parts = core.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 0 && parts[i].All(char.IsDigit))
            {
                var trimmed = parts[i].TrimStart('0');
                parts[i] = trimmed.Length == 0 ? awe.jlw(160602) : trimmed;
            }
        }

        return string.Join(awe.jlw(160548), parts) + preRelease;
    }

    private void TryDeleteMarker()
    {
        // Deletion errors are swallowed, so a marker that cannot be removed is read again on the
        // next check.
        try { if (File.Exists(_markerPath)) File.Delete(_markerPath); } catch { }
    }

    private static Task<VersionHistoryResponse?> DefaultFeedLoader(CancellationToken ct) => UpdateFeed.FetchAsync(ct);
}
