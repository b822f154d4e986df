using System;
using System.IO;
using Sentry;

namespace ELM.Model.Diagnostics
{
    /// <summary>
    /// Crash diagnostics forwarded WITH the licence account + user/device identity — only when
    /// the user has opted in. One flag here is the single source of truth for whether identity
    /// attaches. Toggling consent takes effect immediately. MUST NEVER throw.
    /// </summary>
    public static class IdentifiedDiagnostics
    {
        // Written into the consent file alongside the marker.
        public const int ConsentVersion = 2;

        // Persisted as plain text: marker, consent version, ISO-8601 UTC timestamp.
        private const string EnabledMarker  = "enabled";
        /// <summary>
        /// Any first line other than the enabled marker, including a missing file, reads as no
        /// consent.
        /// </summary>
        private const string DisabledMarker = "disabled";

        /// <summary>
        /// Readable from any thread; written by Initialize and SetConsent.
        /// </summary>
        public static volatile bool Enabled;

        private static volatile string s_licenseEmail;

        // Anonymous install id, used as the Sentry user id by Apply().
        private static volatile string s_distinctId;
        /// <summary>
        /// Empty ids are stored as null so the Sentry user id is left unset.
        /// </summary>
        public static void SetDistinctId(string id) { s_distinctId = string.IsNullOrEmpty(id) ? null : id; }

        // The consent flag lives under the application's data directory.
        private static string ConsentFile()
            => Path.Combine(SystemInfo.getDataDirectory(), "analytics", "identified-diagnostics-consent");

        // True once consent has been given (the first line of the consent file is the enabled marker).
        public static bool IsConsentGranted
        {
            get
            {
                try
                {
                    var file = ConsentFile();
                    if (!File.Exists(file)) return false;
                    using (var reader = new StringReader(File.ReadAllText(file)))
                    {
                        var line = reader.ReadLine();
                        // The comparison ignores case and surrounding whitespace; an empty file
                        // gives a null line and counts as no consent.
                        return string.Equals(line?.Trim(), EnabledMarker, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// One-shot initializer — sets <see cref="Enabled"/> from the stored consent only.
        /// </summary>
        public static void Initialize()
        {
            // Any failure leaves the safe default: disabled.
            try { Enabled = IsConsentGranted; }
            catch { Enabled = false; }
        }

        public static void SetConsent(bool enabled)
        {
            // Persist the decision so it survives restart. Time recorded as UTC ISO-8601.
            try
            {
                var file = ConsentFile();
                var dir = Path.GetDirectoryName(file);
                // Creates the analytics folder on first use; WriteAllText replaces any earlier
                // decision.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (enabled)
                {
                    string timeIso = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                    File.WriteAllText(file, EnabledMarker + "\n" + ConsentVersion + "\n" + timeIso + "\n");
                }
                else
                {
                    File.WriteAllText(file, DisabledMarker + "\n");
                }
            }
            catch { }                           // an unwritable store must never block the setting
            // Set even when the write failed, so the session honours the choice that was made; it
            // may then not survive a restart.
            Enabled = enabled;                 // a live flip takes effect now, not next launch
            // Apply or strip the identity on the scope right away.
            try
            {
                if (enabled) Apply();
                else ClearScopeIdentity();
            }
            catch { }
        }

        /// <summary>
        /// Called when the licence email is known (and on later refreshes).
        /// </summary>
        public static void SetLicenseEmail(string email)
        {
            // Blank or whitespace emails become null, and Apply then leaves the email unset.
            s_licenseEmail = string.IsNullOrWhiteSpace(email) ? null : email;
            // The stored email is still kept while disabled, so a later opt-in includes it.
            try { if (Enabled) Apply(); }
            catch { }
        }

        /// <summary>
        /// Safe to call again: each call overwrites the same tags and replaces the user.
        /// </summary>
        public static void Apply()
        {
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    try { scope.SetTag("build.kind", "identified"); } catch { }
                    try { scope.SetTag("contact.username", Environment.UserName); } catch { }
                    try { scope.SetTag("contact.machine", Environment.MachineName); } catch { }
                    // Sentry user: install id, user name and licence email.
                    try
                    {
                        var email = s_licenseEmail;
                        scope.User = new global::Sentry.SentryUser
                        {
                            Id       = s_distinctId,
                            Username = Environment.UserName,
                            Email    = string.IsNullOrEmpty(email) ? null : email,
                        };
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Revocation handler — strips the identity from the scope the moment consent flips
        /// off, without waiting for relaunch.
        /// </summary>
        private static void ClearScopeIdentity()
        {
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    try { scope.SetTag("build.kind", "anonymous"); } catch { }
                    try { scope.UnsetTag("contact.username"); } catch { }
                    try { scope.UnsetTag("contact.machine"); } catch { }
                    // Replaces the user with an empty one, so the install id is removed along with
                    // the name and email.
                    try { scope.User = new global::Sentry.SentryUser(); } catch { }
                });
            }
            catch { }
        }
    }
}
