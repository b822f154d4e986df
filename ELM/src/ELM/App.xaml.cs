using ELM.Model;
using ELM.Model.Diagnostics;
using ELM.Model.Diagnostics.Analytics;
using ELM.Model.Gpu;
using ELM.Model.Integrity;
using ELM.Model.PixelDesigner;
using ELM.Model.TestApi;
using ELM.View;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using SysPath = System.IO.Path;

namespace ELM
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static SplashWindow s_splash;

        /// <summary>
        /// True when test mode was requested on the command line.
        /// In test mode no splash screen is shown.
        /// </summary>
        public static bool IsTestMode { get; private set; }

        /// <summary>
        /// Port the in-process test API listens on.
        /// Configured by a command-line option or the ELM_TEST_API_PORT
        /// environment variable. Defaults to 18080.
        /// </summary>
        public static int TestApiPort { get; private set; } = 18080;

        /// <summary>
        /// Fallback for the automation window size in test mode.
        /// Configured by a command-line option or the ELM_TEST_SIZE
        /// environment variable. Defaults to 1600x1000.
        /// </summary>
        public static double TestWindowWidth { get; private set; } = 1600;
        public static double TestWindowHeight { get; private set; } = 1000;

        /// <summary>
        /// Named startup project specified on the command line.
        /// </summary>
        public static string ProjectToOpenOnStartup { get; private set; }

        /// <summary>
        /// A validated project link supplied as the single command-line
        /// argument, or null when no link was supplied.
        /// </summary>
        public static ElmImportLink LinkToOpenOnStartup { get; private set; }

        /// <summary>
        /// Rejection message for a project link that could not be accepted.
        /// </summary>
        public static string LinkRejectedOnStartup { get; private set; }

        /// <summary>
        /// True when this launch carried a project link, valid or not.
        /// </summary>
        public static bool IsLinkLaunch => LinkToOpenOnStartup != null || LinkRejectedOnStartup != null;

        /// <summary>
        /// Applies a "WIDTHxHEIGHT" value ("1280x720", "800X600"); invariant
        /// culture, width within 320..16384 and height within 240..16384.
        /// Returns false on any malformed or out-of-range value so callers keep
        /// their previous fallback.
        /// </summary>
        private static bool tryApplyTestSize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Splitting at most into two parts means "1280x720x5" yields "720x5" for the height,
            // which then fails to parse.
            string[] parts = value.Split(new[] { 'x', 'X' }, 2);
            if (parts.Length != 2) return false;
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double width)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double height)
                && width >= 320 && width <= 16384 && height >= 240 && height <= 16384)
            {
                TestWindowWidth = width;
                TestWindowHeight = height;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test API server; stopped on exit when set.
        /// </summary>
        public static TestApiServer TestApiServer { get; internal set; }

        public App()
        {
            Log.Init();
            Log.Info("==================== ELM starting ====================");
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            this.StartupUri = new System.Uri(awe.jlw(8650), System.UriKind.Relative);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Startup self-check: exits with its result before anything else runs.
            if (Array.IndexOf(e.Args, "--integrity-check") >= 0)
            {
                int releaseRootIndex = Array.IndexOf(e.Args, "--release-root");
                // The self-check result becomes the process exit code; Environment.Exit ends the
                // process here, so settings migration, logging setup and the splash never run. A
                // trailing "--release-root" with no value passes null.
                Environment.Exit(IntegritySelfCheck.RunForGate(
                    releaseRootIndex >= 0 && releaseRootIndex + 1 < e.Args.Length ? e.Args[releaseRootIndex + 1] : null));
            }

            // Registers the legacy code-page encodings with .NET; without this,
            // Encoding.GetEncoding for Windows code pages throws on .NET Core and later. It comes
            // before migration and project loading, which may read such files.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Log.Event(awe.jlw(17244), awe.jlw(17188), System.Array.Empty<System.ValueTuple<string, object>>());
            ELM.Model.SettingsMigration.MigrateUserConfigsInPlace();
            Log.Event(awe.jlw(17244), awe.jlw(17159), System.Array.Empty<System.ValueTuple<string, object>>());
            ELM.View.DatePickerLocalization.Install();
            // Optional dedicated test API port via environment variable.
            string envPort = System.Environment.GetEnvironmentVariable("ELM_TEST_API_PORT");
            if (!string.IsNullOrEmpty(envPort) &&
                int.TryParse(envPort, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int port) &&
                port > 0 && port <= 65535)
            {
                // Applied before argument parsing so a command-line port overrides the environment
                // value.
                TestApiPort = port;
            }
            // Optional fallback automation size via environment variable.
            tryApplyTestSize(System.Environment.GetEnvironmentVariable("ELM_TEST_SIZE"));

            // A project link must be the only argument; when any argument is a
            // link, no other command-line option is processed.
            bool anyElmScheme = System.Array.Exists(e.Args, ElmImportLink.LooksLikeLink);
            if (anyElmScheme)
            {
                string rejection = "This project is already open in";
                // A link is accepted only when it is the sole argument; a link mixed with other
                // arguments is rejected even if the link itself parses.
                if (e.Args.Length == 1
                    && ElmImportLink.TryParse(e.Args[0], out var elmLink, out rejection))
                {
                    LinkToOpenOnStartup = elmLink;
                }
                else
                {
                    // TryParse may set rejection to null on failure, and the single-argument check
                    // can skip TryParse entirely, so the fallback keeps LinkRejectedOnStartup
                    // non-null. That keeps IsLinkLaunch true for every launch that carried a link.
                    LinkRejectedOnStartup = rejection ?? "This project is already open in";
                }
                Log.Info(awe.jlw(16913) + (LinkToOpenOnStartup?.ToString() ?? awe.jlw(17135)));
            }

            // The loop is skipped entirely on link launches, so test mode, ports and sizes from
            // the command line are ignored whenever any argument looks like a link.
            for (int i = 0; i < e.Args.Length && !anyElmScheme; i++)
            {
                string arg = e.Args[i];
                if (string.Equals(arg, awe.jlw(17136), System.StringComparison.OrdinalIgnoreCase))
                {
                    IsTestMode = true;
                }
                else if (string.Equals(arg, awe.jlw(17109), System.StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < e.Args.Length)
                    {
                        ProjectToOpenOnStartup = e.Args[i + 1];
                        // Consumes the value so it is not matched as an option on the next pass. A
                        // trailing option with no value is ignored.
                        i++;
                    }
                }
                else if (string.Equals(arg, awe.jlw(20314), System.StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < e.Args.Length
                        && int.TryParse(e.Args[i + 1], System.Globalization.NumberStyles.Integer,
                                        System.Globalization.CultureInfo.InvariantCulture, out int parsedPort)
                        && parsedPort > 0 && parsedPort <= 65535)
                    {
                        TestApiPort = parsedPort;
                        // The value is consumed only when it parses and lies in 1..65535;
                        // otherwise the next argument is examined as an option, and the
                        // environment or default port stays.
                        i++;
                    }
                }
                else if (string.Equals(arg, awe.jlw(20403), System.StringComparison.OrdinalIgnoreCase))
                {
                    // Same rule as the port: a malformed or out-of-range size is left in place to
                    // be read as the next option, and the earlier size stays.
                    if (i + 1 < e.Args.Length && tryApplyTestSize(e.Args[i + 1]))
                        i++;
                }
                // Turns on additional API request logging.
                else if (string.Equals(arg, awe.jlw(20085), System.StringComparison.OrdinalIgnoreCase)
                      || string.Equals(arg, awe.jlw(19109), System.StringComparison.OrdinalIgnoreCase)
                      || string.Equals(arg, awe.jlw(19095), System.StringComparison.OrdinalIgnoreCase))
                {
                    Log.VerboseRdm = true;
                }
            }

            Log.Info($"Startup args: IsTestMode={IsTestMode}, TestApiPort={TestApiPort}{awe.jlw(18899)}{TestWindowWidth}{awe.jlw(18835)}{TestWindowHeight}" +
                     $", ProjectToOpenOnStartup={ProjectToOpenOnStartup ?? "(none)"}, VerboseRdm={Log.VerboseRdm}");

            // Diagnostics, graphics settings and crash reporting need IsTestMode, so they run only
            // after argument parsing has settled it.
            IdentifiedDiagnostics.Initialize();

            GraphicsCardSettings.ApplyAtStartup(IsTestMode);

            CrashReporting.Init(IsTestMode);
            if (IsTestMode)
                Log.EnableInMemoryCapture(2000);
            Log.Event(awe.jlw(17244), awe.jlw(13566),
                new System.ValueTuple<string, object>(awe.jlw(13459), IsTestMode),
                new System.ValueTuple<string, object>(awe.jlw(13171), TestApiPort));

            if (!IsTestMode)
            {
                // The splash is shown before base.OnStartup, which opens the StartupUri main
                // window, so it is visible while the main window loads.
                ShowSplash();
            }

            base.OnStartup(e);

            LogThemeResolution();

            if (s_splash != null)
            {
                // Deferred to Loaded priority so MainWindow has been created by the time
                // WireSplashClose reads it.
                _ = Dispatcher.BeginInvoke(new Action(WireSplashClose), DispatcherPriority.Loaded);
            }

            ELM.Model.Diagnostics.Analytics.UiTelemetry.Install(IsTestMode);

            Log.Event(awe.jlw(17244), awe.jlw(13093),
                new System.ValueTuple<string, object>(awe.jlw(13459), IsTestMode),
                new System.ValueTuple<string, object>(awe.jlw(13171), TestApiPort));
        }

        /// <summary>
        /// Demo state: a missing ticket file in the user's data directory means
        /// demo. Any failure answers false, which keeps the non-demo variant.
        /// </summary>
        private static bool ComputeDemoAtStartup()
        {
            try
            {
                // Missing ticket file means demo. The path is the data directory plus two fixed
                // segments.
                return !System.IO.File.Exists(System.IO.Path.Combine(
                    Model.SystemInfo.getDataDirectory(), awe.jlw(12647), awe.jlw(12607)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates and shows the splash window.
        /// Failure is non-fatal: if the splash cannot appear for any reason,
        /// the app continues normally.
        /// </summary>
        private void ShowSplash()
        {
            try
            {
                s_demoAtStartup = ComputeDemoAtStartup();
                s_splash = new SplashWindow(s_demoAtStartup);
                s_splash.Show();
                Log.Event(awe.jlw(12702), awe.jlw(12396));
            }
            catch (Exception ex)
            {
                Log.Error(awe.jlw(15226), ex);
                // Clearing the field keeps WireSplashClose from being scheduled for a splash that
                // never appeared.
                s_splash = null;
            }
        }

        /// <summary>
        /// Closes the splash as soon as the main window is ready for the user,
        /// with a hard timeout fallback so a slow/failed main window load can
        /// never trap the user inside the splash indefinitely.
        /// </summary>
        private void WireSplashClose()
        {
            try
            {
                Window mainWindow = MainWindow;
                if (mainWindow == null)
                {
                    // No main window means ContentRendered would never fire, so the splash is
                    // closed at once.
                    CloseSplash();
                    return;
                }

                mainWindow.ContentRendered += OnMainWindowReadyCloseSplash;
                // Fallback for a main window that never renders. If ContentRendered already closed
                // the splash, CloseSplash finds the field null and does nothing.
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(20)
                };
                timer.Tick += (a, b) =>
                {
                    timer.Stop();
                    CloseSplash();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                Log.Error(awe.jlw(14871), ex);
                CloseSplash();
            }
        }

        private void OnMainWindowReadyCloseSplash(object sender, System.EventArgs a)
        {
            if (sender is Window w)
            {
                // ContentRendered can fire more than once; unsubscribing makes the splash close
                // logic run only for the first render.
                w.ContentRendered -= OnMainWindowReadyCloseSplash;
            }

            // The demo flag is set only in ShowSplash, so it is false in test mode or when the
            // splash failed.
            if (s_demoAtStartup && s_splash != null)
            {
                // Demo builds hold the splash open a few seconds after the main
                // window is ready; other builds close it immediately.
                var hold = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                hold.Tick += (hs, ha) =>
                {
                    hold.Stop();
                    CloseSplash();
                };
                hold.Start();
            }
            else
            {
                CloseSplash();
            }
        }

        private static void CloseSplash()
        {
            SplashWindow splash = s_splash;
            if (splash == null) return;
            // Clearing the field before fading makes close idempotent: the render handler, the
            // hold timer and the 20-second timeout can all call this, and only the first call
            // acts.
            s_splash = null;

            try
            {
                splash.FadeOutAndClose();
            }
            catch (Exception ex)
            {
                Log.Error(awe.jlw(14994), ex);
            }
        }

        // Resource keys whose resolution is logged at startup.
        private static readonly string[] s_themeProbeKeys = new[]
        {
            "BackgroundBrush",
            "ForegroundBrush",
            "GrayBackgroundBrush",
            "BottomBackgroundBrush",
            "LightTextBoxBackgroundBrush",
        };

        private static void LogThemeResolution()
        {
            try
            {
                int merged = -1;
                // Counts merged resource dictionaries for the log; -1 means none could be read.
                // Each probe has its own try so one failure does not stop the rest.
                try { merged = Application.Current?.Resources?.MergedDictionaries?.Count ?? -1; }
                catch { merged = -1; }
                Log.Event(awe.jlw(14742), awe.jlw(14437),
                    new System.ValueTuple<string, object>(awe.jlw(14408), merged));

                foreach (var key in s_themeProbeKeys)
                {
                    bool found;
                    try { found = Application.Current?.TryFindResource(key) != null; }
                    catch { found = false; }

                    if (found)
                        Log.Event(awe.jlw(14742), awe.jlw(14422),
                            new System.ValueTuple<string, object>(awe.jlw(14375), key),
                            new System.ValueTuple<string, object>(awe.jlw(14371), true));
                    else
                        Log.EventWarn(awe.jlw(14742), awe.jlw(14422),
                            new System.ValueTuple<string, object>(awe.jlw(14375), key),
                            new System.ValueTuple<string, object>(awe.jlw(14371), false));
                }
            }
            catch (Exception ex)
            {
                // Logging may itself fail this early, and a failed theme probe must not break
                // startup.
                try { Log.Error(awe.jlw(14388), ex); } catch { }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info($"{awe.jlw(14509)}{e.ApplicationExitCode}");
            try
            {
                // The server is stopped before base.OnExit and before crash reporting closes, so
                // failures while stopping can still be logged and reported.
                TestApiServer?.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(awe.jlw(14467), ex);
            }
            base.OnExit(e);
            // Crash reporting closes after base.OnExit so exit-time errors are still captured.
            CrashReporting.Close();
            Log.Info(awe.jlw(10101));
        }

        // Keep reference to last handled exception so unhandled exceptions
        // from background/other dispatchers don't cause duplicate dialogs.
        private System.Exception m_lastHandledException = null;

        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs a)
        {
            var exception = a.ExceptionObject as System.Exception;

            // prevent this from being called twice for the same exception.
            if (m_lastHandledException == exception)
                return;

            m_lastHandledException = exception;

            System.Windows.MessageBox.Show(ELM.View.FatalErrorWindow.formatException(exception),
                awe.jlw(10023), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            ELM.Model.Diagnostics.Log.Error(awe.jlw(9773), args.Exception);
            ELM.Model.Diagnostics.Log.NoteDispatcherUnhandled();
            // Recorded before any dialog is shown, so the same exception reaching the AppDomain
            // handler is not reported twice.
            m_lastHandledException = args.Exception;

            // Exceptions from this source are only written to the console and marked handled; they
            // get no crash report and no dialog.
            if (args.Exception.Source == awe.jlw(9730))
            {
                System.Console.WriteLine(ELM.View.FatalErrorWindow.formatException(args.Exception));
                args.Handled = true;
                return;
            }

            // Captured before the dialog so the report is sent even if the dialog fails or the
            // user quits.
            ELM.Model.Diagnostics.CrashReporting.Capture(args.Exception);
            try
            {
                ELM.View.FatalErrorWindow errorWindow = new ELM.View.FatalErrorWindow("", args.Exception);
                System.Windows.Forms.DialogResult result = errorWindow.show();

                if (result == System.Windows.Forms.DialogResult.Abort)
                {
                    // User chose to quit
                    args.Handled = false;
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    // Handle error and keep app running
                    args.Handled = true;
                }
            }
            catch
            {
                // Last resort: the dialog itself failed, so show a basic message box.
                System.Windows.MessageBox.Show(
                    ELM.View.FatalErrorWindow.formatException(args.Exception),
                    awe.jlw(9971),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private static bool s_demoAtStartup;
    }
}
