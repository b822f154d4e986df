using System.Configuration;

namespace ELM.Properties
{
    /// <summary>
    /// The user's settings kept between runs (user.config under ELM.Properties.Settings, where
    /// SettingsMigration carries TalmeZa's values over).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings s_default = (Settings)Synchronized(new Settings());

        public static Settings Default => s_default;

        /// <summary>
        /// The graphics-card choice by name; empty until the first start adopts one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string graphicsCardChoice
        {
            get => (string)this[nameof(graphicsCardChoice)];
            set => this[nameof(graphicsCardChoice)] = value;
        }

        /// <summary>
        /// The user's "share anonymous usage statistics" choice; off until chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool anonymousUsageStatistics
        {
            get => (bool)this[nameof(anonymousUsageStatistics)];
            set => this[nameof(anonymousUsageStatistics)] = value;
        }

        /// <summary>
        /// Where usage statistics are sent (the events path is added to it).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://elm.dormerel.com")]
        public string telemetryBaseUrl
        {
            get => (string)this[nameof(telemetryBaseUrl)];
            set => this[nameof(telemetryBaseUrl)] = value;
        }

        /// <summary>
        /// The crash-report service's DSN; empty leaves crash reporting off.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string crashReportingDsn
        {
            get => (string)this[nameof(crashReportingDsn)];
            set => this[nameof(crashReportingDsn)] = value;
        }

        /// <summary>
        /// Where the update packages are published, one folder per channel below it (a URL or a local folder).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://cdn.dormerel.com/elm/releases")]
        public string updateReleasesUrl
        {
            get => (string)this[nameof(updateReleasesUrl)];
            set => this[nameof(updateReleasesUrl)] = value;
        }

        /// <summary>
        /// The version-history feed (elm-versions.json).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://cdn.dormerel.com/elm/elm-versions.json")]
        public string updateFeedUrl
        {
            get => (string)this[nameof(updateFeedUrl)];
            set => this[nameof(updateFeedUrl)] = value;
        }
    }
}
