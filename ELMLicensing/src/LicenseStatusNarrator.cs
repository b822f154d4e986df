using System.Globalization;
using ELM.Licensing.Demo;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Licensing;

/// <summary>Plain-language tone for rendering a <see cref="LicenseStatus"/>.</summary>
public enum LicenseTone
{
    /// <summary>Demo or activation prompt — neutral, nothing has failed.</summary>
    Demo,
    /// <summary>Healthy: licensed and in date.</summary>
    Good,
    /// <summary>Offline-grace: still runs, but urges a real check-in.</summary>
    Warn,
    /// <summary>Blocked or invalid.</summary>
    Bad,
}

/// <summary>
/// The user-facing narration of a <see cref="LicenseStatus"/>: headline + detail
/// for the licence screen.
/// </summary>
public sealed class LicenseNarrative
{
    /// <summary>
    /// Empty defaults let renderers bind without null checks.
    /// </summary>
    public string Headline { get; init; } = "";

    /// <summary>Multi-line prose.</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// Defaults to Demo, the first enum member, if not set.
    /// </summary>
    public LicenseTone Tone { get; init; }

    /// <summary>Whether a renew action should be offered.</summary>
    public bool ShowRenew { get; init; }

    /// <summary>
    /// Date text of the licence's issue date. Empty when the status carries no claims.
    /// </summary>
    public string IssuedText { get; init; } = "";

    /// <summary>Date text of the licence's expiry; empty when absent.</summary>
    public string ExpiryText { get; init; } = "";

    /// <summary>Date text of the end of the offline grace period; empty when absent.</summary>
    public string GraceUntilText { get; init; } = "";
}

/// <summary>
/// Narrates a <see cref="LicenseStatus"/> into headline/detail and a tone.
/// Pure and testable: same status in, same words out. Renderers decide layout,
/// colour and location; the words and the tone come from here.
/// </summary>
public static class LicenseStatusNarrator
{
    /// <summary>Describe a status; <paramref name="offlineGraceDays"/> sets the grace-period date.</summary>
    public static LicenseNarrative Describe(
        LicenseStatus status, int offlineGraceDays, DateTimeOffset now)
    {
        // The server-licence check runs before the State switch, so a server-edition status never
        // falls into the desktop wording.
        if (status is null) throw new ArgumentNullException(nameof(status));

        var claims = status.Claims;
        // Issue date is shown whenever claims exist, even for demo and server-needed statuses.
        string issued = claims is null ? "" : Fmt(claims.IssuedAtUtc);
        string expiry = claims?.ExpiryUtc is { } expiryUtc ? Fmt(expiryUtc) : "";
        // Grace end is expiry plus offlineGraceDays, e.g. expiry 2030-03-01 with 14 days gives
        // 2030-03-15; with no expiry it stays empty.
        string grace = claims?.ExpiryUtc is { } expAt ? Fmt(expAt.AddDays(offlineGraceDays)) : "";

        // NeedsServerLicence is only set on server edition statuses, via ServerLicenceNeeded.
        if (status.NeedsServerLicence)
        {
            return status.State switch
            {
                // A valid token without the server entitlement.
                LicenseState.Active or LicenseState.OfflineGrace => new LicenseNarrative
                {
                    Headline = "No valid server licence",
                    Detail = "licence details pending. "
                             + "Renewal is needed to commission or unlock larger universe capability.",
                    Tone = LicenseTone.Bad,
                    IssuedText = issued,
                    ExpiryText = expiry,
                },
                // Renewal due: offer the renew action.
                LicenseState.NeedsRenewal => new LicenseNarrative
                {
                    Headline = "Renewal needed",
                    Detail = $"Renewal is needed for this computer to commission or unlock "
                             + $"larger universe capability (licence expired {expiry}, "
                             + $"grace ended {grace}); "
                             + "Support can reissue or transfer the licence across machines.",
                    Tone = LicenseTone.Bad,
                    ShowRenew = true,
                    IssuedText = issued,
                    ExpiryText = expiry,
                    GraceUntilText = grace,
                },
                _ => new LicenseNarrative
                {
                    Headline = "Server licence needed",
                    Detail = "No valid server licence was found for this computer. " +
                             "A server licence is needed to commission and enrol.",
                    Tone = LicenseTone.Bad,
                },
            };
        }

        // Desktop demo statuses from Expired land in the default branch; NeedsRenewal keeps its
        // own wording even while demo runs.
        return status.State switch
        {
            LicenseState.Active => claims?.IsPerpetual == true || expiry.Length == 0
                ? new LicenseNarrative
                {
                    Headline = "Licensed",
                    Detail = "This computer is licensed for regular use.",
                    Tone = LicenseTone.Good,
                    IssuedText = issued,
                    ExpiryText = "Perpetual",
                }
                : new LicenseNarrative
                {
                    Headline = "Licensed",
                    Detail = $"Licence valid. Expiry {expiry}. "
                             + "This computer is licensed for regular use.",
                    Tone = LicenseTone.Good,
                    IssuedText = issued,
                    ExpiryText = expiry,
                },

            LicenseState.OfflineGrace => new LicenseNarrative
            {
                Headline = "Offline — the renewal check can't run",
                Detail = $"The licence expired {expiry}. "
                         + "Nothing will stop working while the last known licence remains "
                         + $"valid through {grace}, but connect to the internet before then "
                         + "so a renewal can be confirmed.",
                Tone = LicenseTone.Warn,
                IssuedText = issued,
                ExpiryText = expiry,
                GraceUntilText = grace,
            },

            LicenseState.NeedsRenewal => new LicenseNarrative
            {
                Headline = "Renewal needed",
                Detail = $"Renewal is needed to commission or unlock larger universe capability "
                         + $"(licence expired {expiry}, grace ended {grace}); "
                         + "Support can reissue or transfer the licence across machines.",
                Tone = LicenseTone.Bad,
                ShowRenew = true,
                IssuedText = issued,
                ExpiryText = expiry,
                GraceUntilText = grace,
            },

            LicenseState.Invalid => status.IsWrongMachine
                ? new LicenseNarrative
                {
                    Headline = "This licence is for a different computer " +
                               "— to switch computers, transfer your own licence",
                    Detail = "Nothing is changed; nothing is shared, and what you already run " +
                             "is untouched. The licence this licence is specific to this " +
                             "computer.",
                    Tone = LicenseTone.Bad,
                }
                : new LicenseNarrative
                {
                    Headline = "Demo mode",
                    Detail = "Look & feel downloads are available; saved locations, shared " +
                             "storage, and device communication remain locked. Renewal is " +
                             "needed if this downloader was active before.",
                    Tone = LicenseTone.Bad,
                },

            _ => new LicenseNarrative
            {
                Headline = "Demo mode",
                Detail = "Download catalogue is available; active installs still need a valid " +
                         "server licence.",
                Tone = LicenseTone.Demo,
            },
        };
    }

    /// <summary>
    /// Converted to local time so the date matches the user's calendar; the fixed pattern keeps the
    /// yyyy-MM-dd layout across cultures.
    /// </summary>
    private static string Fmt(DateTimeOffset d) =>
        d.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
}
