/*
 * Runs the update framework's install, update and uninstall hooks before starting the WPF
 * application. After an update, the new version is written to a marker file and the URL scheme is
 * registered again. An install registers the scheme and an uninstall removes it.
 */
using System;
using System.IO;

using Velopack;
using Velopack.Sources;

using ELM.Model.Update;

namespace ELM
{
    public static class Program
    {
        /// <summary>
        /// The hidden-string accessor under the name the media files call it by.
        /// </summary>
        internal static string T(int key) => awe.jlw(key);

        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack hooks must be the first thing the process does, before the WPF startup path.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .OnAfterUpdateFastCallback(version =>
                {
                    // A failure to write the marker is swallowed so that the URL scheme
                    // registration below still runs after an update.
                    try
                    {
                        string markerPath = UpdatePaths.PendingWhatsNewMarkerPath;
                        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                        // The marker file holds the updated version as plain text and overwrites
                        // any earlier marker.
                        File.WriteAllText(markerPath, version.ToString());
                    }
                    catch { }
                    UrlSchemeRegistration.EnsureRegisteredForCurrentUser(Environment.ProcessPath);
                })
                .OnAfterInstallFastCallback(_ =>
                {
                    UrlSchemeRegistration.EnsureRegisteredForCurrentUser(Environment.ProcessPath);
                })
                .OnBeforeUninstallFastCallback(_ =>
                {
                    UrlSchemeRegistration.UnregisterForCurrentUser(Environment.ProcessPath);
                })
                .Run();

            // The application is constructed by hand here, and InitializeComponent must run before
            // Run so that its XAML-declared resources are loaded.
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
