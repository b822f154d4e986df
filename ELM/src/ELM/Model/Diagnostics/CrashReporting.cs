using System;
using ELM.Model.Diagnostics.Analytics;
using ELM.Model.Telemetry;
using Sentry;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// Crash-diagnostics client (Sentry) init + capture. No-op until initialized;
    /// skipped when disabled, when no DSN is configured, and on dev builds.
    /// </summary>
    internal static class CrashReporting
    {
        /// <summary>
        /// Category tag for this class's log lines.
        /// </summary>
        private const string LogCat = "CRASH";

        /// <summary>
        /// Set only after the SDK, scope and breadcrumb sink are wired, so Capture and Close stay
        /// no-ops if Init returned early or threw.
        /// </summary>
        private static volatile bool s_initialized;

        // ── Breadcrumb sink (called by Analytics) ─
        // The usage layer does not know about the crash SDK. Analytics exposes a
        // generic Action slot; the Sentry forwarder is installed here at Init() time
        // after SentrySdk.Init() and the scope configuration.

        /// <summary>
        /// Initializes the crash-reporting client. MUST NEVER throw.
        /// </summary>
        public static void Init(bool disabled)
        {
            try
            {
                // A disabled run leaves s_initialized false, so later Capture and Close calls do
                // nothing.
                if (disabled) return;

                // Empty DSN = crash reporting off.
                var dsn = TelemetryConstants.Dsn;
                if (string.IsNullOrEmpty(dsn))
                {
                    return;
                }

                // The channel string doubles as the Sentry environment and as the root for the
                // local cache and install identity.
                var channel = TelemetryConstants.ResolveChannel();
                // Dev builds do not report.
                if (string.Equals(channel, "dev", StringComparison.OrdinalIgnoreCase))
                    return;

                // Everything configured inside this callback is fixed for the life of the client;
                // the scope setup below runs only after Init has returned.
                SentrySdk.Init(options =>
                {
                    options.Dsn = dsn;
                    options.Environment = channel;
                    options.Release = "elm@" + TelemetryConstants.ProductVersion;
                    // Session tracking gives crash-free rates per release; the release string is
                    // the product version prefixed with "elm@".
                    options.AutoSessionTracking = true;

                    // ── LOCAL SPOOL ──────────────────────────────────────
                    // The offline cache lives under the channel's own root
                    // (<channel root>\Sentry), capped at 40 items.
                    try
                    {
                        // Resolving the channel paths can throw; the catch below keeps Init going
                        // with the SDK's default cache settings.
                        var channelPaths = TelemetryPaths.ForChannel(channel);
                        options.CacheDirectoryPath = System.IO.Path.Combine(
                            channelPaths.Root, "Sentry");
                        // At most 40 unsent events are kept on disk; the flush of cached events at
                        // startup waits up to two seconds.
                        options.MaxCacheItems = 40;
                        options.InitCacheFlushTimeout = TimeSpan.FromSeconds(2);
                    }
                    catch
                    {
                        // Path resolution is best-effort; the SDK defaults still hold.
                    }

                    // PRIVACY — anonymous by default: no default PII is sent.
                    options.SendDefaultPii = false;
                    // Stack traces are attached even to message-only events, not just exceptions.
                    options.AttachStacktrace = true;

                    // Performance tracing is not used.
                    options.TracesSampleRate = 0;
                    // Unobserved task exceptions are not reported as crashes.
                    options.DisableUnobservedTaskExceptionCapture();
                    // Runs for every outgoing event; the return below always passes the event
                    // through unchanged, so attachments are only ever added, never a reason to
                    // drop it.
                    options.SetBeforeSend((evt, hint) =>
                    {
                        try
                        {
                            // Identified diagnostics attach the full log; anonymous
                            // ones attach only the scrubbed recent tail.
                            byte[] tail = IdentifiedDiagnostics.Enabled
                                ? LogScrubber.FullLog()
                                : LogScrubber.RecentScrubbedTail(65536);
                            // Either log source may return null; the event is then sent without a
                            // log attachment.
                            if (tail is not null)
                            {
                                // File name tells which variant the bytes are.
                                var logName = IdentifiedDiagnostics.Enabled
                                    ? "elm-identified-log-ctime.txt"
                                    : "elm-anonymous-log-recent.txt";
                                hint.AddAttachment(tail, logName);
                            }
                        }
                        catch
                        {
                            // Attachment failure must never block event capture.
                        }
                        return evt;
                    });
                });

                // Tags + user on every event so the dashboard can slice by channel/platform.
                SentrySdk.ConfigureScope(scope =>
                {
                    // Set once per process; IdentifiedDiagnostics.Apply and ClearScopeIdentity
                    // change identity tags but never these two.
                    scope.SetTag("channel", channel);
                    scope.SetTag("platform", "desktop");
                    try
                    {
                        // Fixed placeholder value for the adapter tag.
                        scope.SetTag("gpu.adapter", "unknown");
                    }
                    catch
                    {
                    }
                    // Anonymous install id as the Sentry user.
                    try
                    {
                        // Before Apply runs, only the install id is set as the user, with no
                        // username or email.
                        var distinctId = InstallIdentity.LoadOrCreate(TelemetryPaths.ForChannel(channel)).DistinctIdString;
                        scope.User = new SentryUser { Id = distinctId };
                        // Apply reads this id later, so it must be stored before Apply can run
                        // below.
                        IdentifiedDiagnostics.SetDistinctId(distinctId);
                    }
                    catch
                    {
                        // Install identity is best-effort.
                    }
                });

                // Wire Analytics → Sentry breadcrumbs.
                Analytics.Analytics.BreadcrumbSink = AddUsageBreadcrumb;

                // Apply() widens the scope when identified diagnostics were already enabled.
                if (IdentifiedDiagnostics.Enabled)
                {
                    // Covers consent stored before this launch; consent changes at run time call
                    // Apply or ClearScopeIdentity themselves.
                    IdentifiedDiagnostics.Apply();
                }

                s_initialized = true;
                // Logged only on the success path; any exception above lands in the warning below
                // instead.
                Log.Event("INIT", "ok", new ValueTuple<string, object>[]
                {
                    new ValueTuple<string, object>("channel", channel),
                });
            }
            catch (Exception ex)
            {
                // Degrade gracefully — never block launch on diagnostics.
                Log.EventWarn("CRASHRPT", "init-failed", new ValueTuple<string, object>[]
                {
                    new ValueTuple<string, object>("type", ex.GetType().Name),
                });
            }
        }

        public static void Capture(Exception ex)
        {
            try
            {
                // Null exceptions and calls made before a successful Init are dropped silently.
                if (s_initialized && ex is not null)
                {
                    SentrySdk.CaptureException(ex);
                }
            }
            catch
            {
                // Never let a capture call throw at the call site.
            }
        }

        /// <summary>
        /// Flush + shut the reporting client. Safe to call even if never initialized.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (s_initialized)
                {
                    // Flushes queued events before the process exits; skipped when Init never
                    // completed.
                    SentrySdk.Close();
                }
            }
            catch
            {
                // Shutdown is best-effort.
            }
        }

        // ── Usage-breadcrumb sink implementation ──────────────────────────

        /// <summary>
        /// The vendor implementation of <see cref="Analytics.Analytics.BreadcrumbSink"/>.
        /// Breadcrumbs are recorded at Info level with category "user"; argument values
        /// are converted to strings.
        ///
        /// MUST NEVER throw.
        /// </summary>
        private static void AddUsageBreadcrumb(string name, System.Collections.Generic.IReadOnlyDictionary<string, object> args)
        {
            try
            {
                System.Collections.Generic.IDictionary<string, string> data = null;
                if (args is not null && args.Count > 0)
                {
                    // Capacity matches the input size; with no arguments the breadcrumb is sent
                    // with null data.
                    data = new System.Collections.Generic.Dictionary<string, string>(args.Count);
                    // Null values become empty strings.
                    foreach (var kv in args)
                        data[kv.Key] = kv.Value?.ToString() ?? string.Empty;
                }

                SentrySdk.AddBreadcrumb(
                    message: name,
                    category: "user",
                    data: data,
                    level: BreadcrumbLevel.Info
                );
            }
            catch
            {
                // NEVER throw from the sink — instrumentation call sites must be safe anywhere.
            }
        }
    }
}
