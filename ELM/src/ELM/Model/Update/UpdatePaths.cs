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
    /// lies under it. From the settings: a URL or a local folder.
    /// </summary>
    public static string ReleasesUrl => ELM.Properties.Settings.Default.updateReleasesUrl;

    /// <summary>
    /// The version-history feed (<c>elm-versions.json</c>) that the running
    /// build consults; every channel reads it. From the settings.
    /// </summary>
    public static string FeedUrl => ELM.Properties.Settings.Default.updateFeedUrl;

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
