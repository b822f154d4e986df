using System;
using ELM.Properties;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// The anonymous usage statistics switch of the About page: the user's stored choice, overruled when the
    /// licence requires statistics.
    /// </summary>
    public static class TelemetryConsent
    {
        /// <summary>
        /// Set by the console when a licence is bound; with none the licence requires nothing.
        /// </summary>
        public static Func<bool> IsRequiredByLicence { get; set; } = () => false;

        public static bool RequiredByLicence
        {
            get
            {
                try { return IsRequiredByLicence?.Invoke() == true; }
                catch { return false; }
            }
        }

        public static bool AnonymousUsageEnabled => Settings.Default.anonymousUsageStatistics;

        public static bool EffectiveAnonymousUsageEnabled => RequiredByLicence || AnonymousUsageEnabled;

        /// <summary>
        /// Stores the user's choice and applies it to the running analytics at once.
        /// </summary>
        public static void SetAnonymousUsageEnabled(bool enabled)
        {
            Settings.Default.anonymousUsageStatistics = enabled;
            Settings.Default.Save();
            Analytics.SetConsent(EffectiveAnonymousUsageEnabled);
        }
    }
}
