using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ELM;
using ELM.Model.Diagnostics;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// Answers whether a specific LibVLC access/demux module is actually installed, directly from the
    /// plugin directory — so callers can choose a capture path up front instead of discovering a
    /// missing module only when <see cref="VlcStreamFrameSource"/> fails.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Contents are assumed stable for a given <c>VLC_PLUGIN_PATH</c>.</b> The plugin set does not
    /// change while the app is running, so the per-module cache never needs invalidation.
    /// </para>
    /// </remarks>
    public static class VlcPluginProbe
    {
        /// <summary>
        /// The LibVLC access-module name of the DirectShow capture module.
        /// </summary>
        public const string DshowAccessModule = "dshow";

        private static readonly object s_lock = new object();

        /// <summary>
        /// Maps module name (<see cref="StringComparer.OrdinalIgnoreCase"/>) to whether its plugin file
        /// is present, so the directory listing is done at most once per module lookup.
        /// </summary>
        private static readonly Dictionary<string, bool> s_moduleCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static string s_pluginDirectory;
        private static bool s_pluginDirectoryResolved;

        /// <summary>
        /// Whether the <c>dshow</c> access module is present in the active plugin directory.
        /// </summary>
        public static bool IsDshowAccessModuleAvailable => IsModuleAvailable("dshow");

        /// <summary>
        /// The directory actually being probed — the first candidate in
        /// <see cref="CandidatePluginDirectories"/> that exists on disk — or <c>null</c> when none do.
        /// </summary>
        public static string PluginDirectory
        {
            get
            {
                lock (s_lock)
                {
                    return resolvePluginDirectory();
                }
            }
        }

        /// <summary>
        /// Reports whether a plugin DLL corresponding to <paramref name="moduleName"/> is present in the
        /// active plugin directory, caching the answer per module name for the life of the process
        /// (the plugin set is assumed stable for a given <c>VLC_PLUGIN_PATH</c>).
        /// </summary>
        public static bool IsModuleAvailable(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return false;
            }

            lock (s_lock)
            {
                // Both positive and negative answers are cached, so a module installed after the
                // first probe is not seen until the process restarts.
                if (s_moduleCache.TryGetValue(moduleName, out var cached))
                {
                    return cached;
                }

                var directory = resolvePluginDirectory();
                // With no existing plugin directory the result is false and is cached as false.
                var available = directory != null && HasModule(listPluginFiles(directory), moduleName);
                s_moduleCache[moduleName] = available;

                if (!available)
                {
                    // Logged only once per module name, because later calls return the cached
                    // answer.
                    Log.Warn("VlcPluginProbe: LibVLC plugin module '" + moduleName + "' NOT found in '" + (directory ?? "<none>") + "'");
                }

                return available;
            }
        }

        /// <summary>
        /// Pure decision kernel: whether <paramref name="moduleName"/> appears among
        /// <paramref name="pluginFiles"/> — either as <c>moduleName + ".dll"</c> or the
        /// <c>lib</c>-prefixed variant (<c>"lib" + moduleName + ".dll"</c>) — compared
        /// case-insensitively on the file name.
        /// </summary>
        public static bool HasModule(IEnumerable<string> pluginFiles, string moduleName)
        {
            // A null list, or a blank name, simply counts as not found.
            if (pluginFiles == null || string.IsNullOrWhiteSpace(moduleName))
            {
                return false;
            }

            var expectedFileName = moduleName + ".dll";
            var prefixedFileName = "lib" + moduleName + ".dll";

            foreach (var file in pluginFiles)
            {
                if (string.IsNullOrEmpty(file))
                {
                    continue;
                }

                // Windows paths are case-insensitive — compare OrdinalIgnoreCase.
                var fileName = Path.GetFileName(file);
                if (string.Equals(fileName, expectedFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, prefixedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pure candidate-path composition kernel: returns <paramref name="vlcPluginPathEnv"/> (when
        /// present) followed by the app-local candidates — the plugins-layout path, with the
        /// arch-preferred <c>win64</c>/<c>win32</c> build first and the other one second, then the
        /// flat layout path.
        /// </summary>
        public static IReadOnlyList<string> CandidatePluginDirectories(string appBaseDirectory, string vlcPluginPathEnv)
        {
            var candidates = new List<string>();

            // An explicit VLC_PLUGIN_PATH always comes first and wins whenever that directory
            // exists.
            if (!string.IsNullOrWhiteSpace(vlcPluginPathEnv))
            {
                candidates.Add(vlcPluginPathEnv);
            }

            if (!string.IsNullOrWhiteSpace(appBaseDirectory))
            {
                // The folder for the running process's bitness is tried before the other one.
                var preferredArchSubdir = Environment.Is64BitProcess ? "win64" : "win32";
                var otherArchSubdir = Environment.Is64BitProcess ? "win32" : "win64";

                candidates.Add(Path.Combine(appBaseDirectory, "Native", preferredArchSubdir, "plugins"));
                candidates.Add(Path.Combine(appBaseDirectory, "Native", otherArchSubdir, "plugins"));
                candidates.Add(Path.Combine(appBaseDirectory, "plugins"));
            }

            return candidates;
        }

        private static string resolvePluginDirectory()
        {
            // Resolved once per process; if no candidate exists, null is cached and later calls
            // never look at the disk again.
            if (s_pluginDirectoryResolved)
            {
                return s_pluginDirectory;
            }

            foreach (var candidate in CandidatePluginDirectories(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("VLC_PLUGIN_PATH")))
            {
                try
                {
                    // An error while checking one candidate is skipped, and the next candidate is
                    // tried.
                    if (Directory.Exists(candidate))
                    {
                        s_pluginDirectory = candidate;
                        break;
                    }
                }
                catch
                {
                }
            }

            s_pluginDirectoryResolved = true;
            return s_pluginDirectory;
        }

        private static IReadOnlyList<string> listPluginFiles(string directory)
        {
            try
            {
                // Plugins live in category subfolders (access/, codec/, demux/, …) — a top-level-only scan misses them all.
                return Directory.GetFiles(directory, "*.dll", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Log.Warn("VlcPluginProbe: failed to enumerate plugin directory '" + directory + "': " + ex.Message);
                // An enumeration failure returns an empty list, so the module is reported missing
                // and that answer is cached.
                return Array.Empty<string>();
            }
        }
    }
}
