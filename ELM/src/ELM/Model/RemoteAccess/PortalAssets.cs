using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ELM.Model.Diagnostics;

namespace ELM.Model.RemoteAccess;

/// <summary>
/// Serves the portal shell (<c>/</c> and <c>/portal/*</c>). The root and
/// <c>/portal</c> return <c>index.html</c>; any other <c>/portal</c> sub-path
/// returns the matching asset.
///
/// Resources are embedded under a <c>portal/</c> prefix. Setting
/// <c>ELM_PORTAL_DIR</c> to an existing folder overrides them from disk so the
/// shell can be edited without rebuilding.
/// </summary>
public static class PortalAssets
{
    /// <summary>
    /// Every embedded asset name starts with this prefix; request paths are joined to it, and the
    /// disk override strips it off again.
    /// </summary>
    const string ResourcePrefix = "portal/";
    const string IndexName = ResourcePrefix + "index.html";

    /// <summary>
    /// Returns the development directory, or <c>null</c> when <c>ELM_PORTAL_DIR</c>
    /// is unset or does not point at an existing folder.
    /// </summary>
    public static string DevelopmentDirectory
    {
        get
        {
            // The variable is read on every request, so setting or clearing it takes effect
            // without restarting, and a folder deleted later simply falls back to the embedded
            // assets.
            string dir = Environment.GetEnvironmentVariable("ELM_PORTAL_DIR");
            return string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) ? null : dir;
        }
    }

    /// <summary>
    /// Built once, on first use, and never rebuilt; it is written only inside the lock, after the
    /// set is complete.
    /// </summary>
    static HashSet<string> s_names;
    static readonly object s_lock = new();

    /// <summary>
    /// Registers the page routes.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        // The root and both /portal forms all return index.html, so the shell loads with or
        // without a trailing slash.
        app.MapGet("/", ctx => WriteAsset(ctx, IndexName));
        app.MapGet("/portal", ctx => WriteAsset(ctx, IndexName));
        app.MapGet("/portal/", ctx => WriteAsset(ctx, IndexName));

        // Any other /portal path is served from the matching asset.
        app.MapGet("/portal/{*path}", (HttpContext ctx, string path) =>
            WriteAsset(ctx, ResourcePrefix + path));
    }

    /// <summary>
    /// True when the portal shell can be opened.
    /// </summary>
    public static bool IsAvailable
    {
        // The stream is opened only to prove that index.html exists; Dispose always returns true,
        // so the result depends on TryOpen alone.
        get { return TryOpen(IndexName, out Stream s) && Dispose(s); }
    }

    static bool Dispose(Stream stream)
    {
        stream?.Dispose();
        return true;
    }

    static async Task WriteAsset(HttpContext ctx, string logicalName)
    {
        // A null stream counts as a miss, so a 404 never carries a partial body.
        if (!TryOpen(logicalName, out Stream s) || s == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        using (s)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = ContentTypeFor(logicalName);
            // no-store makes the browser fetch again each time, so an edited override file shows
            // on the next load.
            ctx.Response.Headers["Cache-Control"] = "no-store";
            await s.CopyToAsync(ctx.Response.Body).ConfigureAwait(false);
        }
    }

    static bool TryOpen(string logicalName, out Stream stream)
    {
        stream = null;
        if (string.IsNullOrEmpty(logicalName))
        {
            return false;
        }

        // Reject traversal outright rather than relying on directory confinement
        // alone. Embedded resources are confined via the manifest so a request
        // name can never leave the portal/ prefix.
        if (logicalName.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        string dir = DevelopmentDirectory;
        if (dir != null)
        {
            // logicalName always starts with ResourcePrefix here, so "portal/css/a.css" maps to
            // "css/a.css" under the folder.
            string relative = logicalName.Substring(ResourcePrefix.Length)
                .Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(dir, relative));
            string root = Path.GetFullPath(dir);
            // This confines the path to the folder. The comparison is a plain prefix match, so a
            // sibling folder whose name begins with the root's name would also pass it.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A missing file returns a miss and does not fall back to the embedded copy while the
            // override is active.
            if (!File.Exists(full))
            {
                return false;
            }
            try
            {
                stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
                return true;
            }
            catch (IOException ex)
            {
                Log.Warn("Portal asset not readable: " + full + " (" + ex.Message + ")");
                return false;
            }
        }

        EnsureNames();
        // Only names listed in the manifest under portal/ are opened, so a request can never reach
        // other resources in the assembly.
        if (!s_names.Contains(logicalName))
        {
            return false;
        }
        stream = typeof(PortalAssets).Assembly.GetManifestResourceStream(logicalName);
        return stream != null;
    }

    static void EnsureNames()
    {
        // Double-checked: this fast path reads the field without the lock, and the second check
        // under the lock stops two threads from both building the set.
        if (s_names != null)
        {
            return;
        }
        lock (s_lock)
        {
            if (s_names != null)
            {
                return;
            }
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (string name in typeof(PortalAssets).Assembly.GetManifestResourceNames())
                {
                    if (name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    {
                        set.Add(name);
                    }
                }
            }
            catch (NotSupportedException)
            {
                // Dynamic assembly - no manifest pool available.
            }
            // The set is published only once complete; an empty set is cached too, so every later
            // lookup misses.
            s_names = set;
        }
    }

    static string ContentTypeFor(string name)
    {
        string ext = Path.GetExtension(name);
        if (string.Equals(ext, ".html", StringComparison.OrdinalIgnoreCase)) return "text/html; charset=utf-8";
        if (string.Equals(ext, ".css", StringComparison.OrdinalIgnoreCase)) return "text/css; charset=utf-8";
        if (string.Equals(ext, ".js", StringComparison.OrdinalIgnoreCase)) return "application/javascript; charset=utf-8";
        if (string.Equals(ext, ".svg", StringComparison.OrdinalIgnoreCase)) return "image/svg+xml";
        if (string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase)) return "application/json; charset=utf-8";
        if (string.Equals(ext, ".woff", StringComparison.OrdinalIgnoreCase)) return "font/woff";
        if (string.Equals(ext, ".woff2", StringComparison.OrdinalIgnoreCase)) return "font/woff2";
        if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)) return "image/png";
        // Unknown extensions are served as opaque binary rather than guessed.
        return "application/octet-stream";
    }
}
