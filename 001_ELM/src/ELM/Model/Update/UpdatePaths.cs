using System;
using System.IO;

namespace ELM.Model.Update;

/// <summary>
/// URL constants for ELM's distribution surfaces — one place, so the
/// Velopack update manager and the version-history feed reader agree.
/// </summary>
public static class UpdatePaths
{
    /// <summary>
    /// Base for Velopack feed channels — one directory per Velopack channel
    /// lies under it.
    /// </summary>
    public const string ReleasesUrl = "https://cdn.dormerel.com/elm/releases";

    /// <summary>
    /// The version-history feed (<c>elm-versions.json</c>) that the running
    /// build consults; every channel reads it.
    /// </summary>
    public const string FeedUrl = "https://cdn.dormerel.com/elm/elm-versions.json";

    /// <summary>
    /// Velopack stable distribution channel.
    /// </summary>
    public const string VelopackStableChannel = "win-x64-stable";

    /// <summary>Velopack preview channel.</summary>
    public const string VelopackPreviewChannel = "win-x64-preview";

    /// <summary>Velopack dev channel.</summary>
    public const string VelopackDevChannel = "win-x64-dev";

    /// <summary>
    /// Marker file whose existence means the restart that activated a pending
    /// update just happened, so a just-updated version notice must be shown
    /// this launch. Lives under LocalApplicationData.
    /// </summary>
    public static string PendingWhatsNewMarkerPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Constants.APP_FOLDER,
            Constants.WHATS_NEW_MARKER_FILE);
}
