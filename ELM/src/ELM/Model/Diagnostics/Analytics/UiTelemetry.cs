using System;
using ELM.Model.Telemetry;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Starts usage statistics for this run, as the About page's switch and the licence set them, and
    /// stops them (writing what is still queued) when the process ends.
    /// </summary>
    public static class UiTelemetry
    {
        private static int s_installed;

        public static void Install(bool isTestMode)
        {
            if (System.Threading.Interlocked.Exchange(ref s_installed, 1) == 1) return;
            try
            {
                Analytics.Init(new AnalyticsInitOptions
                {
                    ConsentGranted = TelemetryConsent.EffectiveAnonymousUsageEnabled,
                    Channel = TelemetryConstants.ResolveChannel(),
                    IsTestMode = isTestMode,
                });
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Analytics.StopAsync().Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                Log.Warn("Usage statistics not started: " + ex.Message);
            }
        }
    }
}
