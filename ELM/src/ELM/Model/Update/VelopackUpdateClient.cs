using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Update;

/// <summary>
/// Thin wrapper over Velopack's UpdateManager for in-app update checks/downloads.
/// </summary>
public sealed class VelopackUpdateClient
{
    private readonly Velopack.UpdateManager _mgr;
    private Velopack.UpdateInfo _pending;
    private bool _pendingDownloaded;
    private readonly SemaphoreSlim _downloadGate = new(1, 1);

    /// <summary>
    /// Initializes the default instance on the channel this build reads.
    /// </summary>
    public VelopackUpdateClient() : this(ResolveChannel())
    {
    }

    /// <summary>
    /// The distribution channel this build reads.
    /// </summary>
    private static string ResolveChannel()
    {
        // Every build constructed by default reads the stable channel, whatever its IS_PREVIEW
        // setting.
        return UpdatePaths.VelopackStableChannel;
    }

    /// <summary>
    /// Initializes the instance for a specific Velopack distribution channel.
    /// </summary>
    public VelopackUpdateClient(string channel)
    {
        Channel = channel;
        // A construction failure leaves _mgr null. Every member checks for that and degrades to
        // "no updates" instead of throwing.
        try
        {
            // HTTP source over ELM's CDN: one directory per Velopack channel
            // under ReleasesUrl. The channel is always asserted explicitly.
            _mgr = new Velopack.UpdateManager(
                UpdatePaths.ReleasesUrl,
                new Velopack.UpdateOptions
                {
                    ExplicitChannel = channel,
                    // No cross-channel version jumps (e.g. preview RCs to stable).
                    AllowVersionDowngrade = false,
                });
        }
        catch (Exception)
        {
            // Not installed via Velopack, or config error — updates unavailable.
            _mgr = null;
        }
    }

    /// <summary>
    /// The distribution channel this client targets.
    /// </summary>
    public string Channel { get; }

    /// <summary>
    /// True when the app was installed by Velopack and updates can be applied.
    /// </summary>
    public bool IsInstalled =>
        _mgr != null && _mgr.IsInstalled;

    /// <summary>
    /// True if an update was downloaded and needs an explicit user Restart.
    /// In-session downloads set <c>_pendingDownloaded</c>; after restart we fall back to
    /// <c>UpdatePendingRestart</c> so any apply path can still run.
    /// </summary>
    public bool HasStagedUpdate
    {
        get
        {
            if (_pending != null && _pendingDownloaded)
            {
                return true;
            }

            if (_mgr == null)
            {
                return false;
            }

            try
            {
                // This survives a restart: after a relaunch _pending is empty, yet a package
                // staged earlier is still reported.
                return _mgr.UpdatePendingRestart != null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Checks Velopack's configured channel for a newer release.
    /// Returns the target version string, or null when up to date / unavailable.
    /// A channel with no releases yet (403/404) counts as up to date.
    /// </summary>
    public async Task<string> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (_mgr is null || !_mgr.IsInstalled)
        {
            return null;
        }

        Velopack.UpdateInfo updateInfo;
        try
        {
            // The token is not passed here, so cancelling does not stop a check that is already
            // running.
            updateInfo = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (IsChannelEmpty(ex))
        {
            // A channel with no published releases yet (403/404 on index
            // retrieval): nothing newer to download.
            return null;
        }

        if (updateInfo is null)
        {
            // Clearing this stops a later DownloadAsync from fetching a release that is now stale.
            _pending = null;
            return null;
        }

        _pending = updateInfo;
        _pendingDownloaded = false;

        // The version comes from the full release, the same one the apply methods later pass
        // along.
        return updateInfo.TargetFullRelease.Version.ToString();
    }

    /// <summary>
    /// Downloads the update package to the local package cache.
    /// Serialized on a private gate: at most one in-flight download per
    /// process; a call while one is running returns false at once.
    /// `progress` receives 0-100.
    /// </summary>
    /// <returns>True if a new package is now staged and needs restart to apply.</returns>
    public async Task<bool> DownloadAsync(Action<int> progress, CancellationToken ct = default)
    {
        if (_pending is null || _mgr == null || !_mgr.IsInstalled)
        {
            return false;
        }

        // Fast fail, never a queue: if a download is already in flight, this
        // returns immediately.
        if (!await _downloadGate.WaitAsync(TimeSpan.Zero, ct).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            try
            {
                // The callback is wrapped so a null progress is tolerated without changing what
                // Velopack sees.
                await _mgr.DownloadUpdatesAsync(_pending,
                    p => progress?.Invoke(p),
                    ct).ConfigureAwait(false);
            }
            catch (Velopack.Exceptions.ChecksumFailedException)
            {
                // Bad partial download: discard the partials and surface the failure.
                CleanupPartialDownloads();
                // Partial files are cleared before the exception is rethrown, so the next attempt
                // starts from a clean packages directory.
                throw;
            }

            _pendingDownloaded = true;
            return true;
        }
        finally
        {
            // The gate is released in finally, so a cancelled or failed download never blocks
            // later attempts.
            _downloadGate.Release();
        }
    }

    /// <summary>
    /// Applies the staged update and restarts the app.
    /// </summary>
    public void ApplyAndRestart()
    {
        if (_mgr == null || !_mgr.IsInstalled)
        {
            return;
        }

        // With _pending null (after a restart), null is passed and the already staged update is
        // applied.
        _mgr.ApplyUpdatesAndRestart(_pending?.TargetFullRelease);
    }

    /// <summary>
    /// Applies staged update and exits the process without relaunching the app.
    /// </summary>
    public void ApplyAndExit()
    {
        if (_mgr == null || !_mgr.IsInstalled)
        {
            return;
        }

        _mgr.ApplyUpdatesAndExit(_pending?.TargetFullRelease);
    }

    /// <summary>
    /// Deletes any stale Velopack lock file in the packages directory.
    /// Never throws.
    /// </summary>
    public void CleanupStaleLockFile()
    {
        try
        {
            string packagesDir = Velopack.Locators.VelopackLocator.Current?.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir))
            {
                return;
            }

            string lockPath = Path.Combine(packagesDir, Constants.VELOPACK_LOCK);
            if (File.Exists(lockPath))
            {
                File.Delete(lockPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes leftover Velopack `.partial` temp artifacts after a failed download.
    /// </summary>
    private void CleanupPartialDownloads()
    {
        try
        {
            string packagesDir = Velopack.Locators.VelopackLocator.Current?.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir))
            {
                return;
            }

            foreach (string partial in Directory.GetFiles(packagesDir, "*.partial"))
            {
                try { File.Delete(partial); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A channel that has never been published answers 403/404; that is
    /// "no releases yet", never an error. Any other failure stays a failure.
    /// </summary>
    private static bool IsChannelEmpty(Exception ex)
    {
        // The whole InnerException chain is walked because the HTTP error can arrive wrapped
        // inside Velopack's own exception.
        for (Exception current = ex; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException http &&
                http.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                return true;
            }
        }

        return false;
    }
}
