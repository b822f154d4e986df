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

        /// <summary>
        /// Set until the first start has made the data folder.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool isNewInstall
        {
            get => (bool)this[nameof(isNewInstall)];
            set => this[nameof(isNewInstall)] = value;
        }

        /// <summary>
        /// The console preferences as XML.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string modelPreferences
        {
            get => (string)this[nameof(modelPreferences)];
            set => this[nameof(modelPreferences)] = value;
        }

        /// <summary>
        /// The folder the open and save dialogs start in.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string lastProjectDir
        {
            get => (string)this[nameof(lastProjectDir)];
            set => this[nameof(lastProjectDir)] = value;
        }

        /// <summary>
        /// When the settings were last saved; the clock must not go back behind it while a time licence runs.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2000-01-01")]
        public System.DateTime savedDate
        {
            get => (System.DateTime)this[nameof(savedDate)];
            set => this[nameof(savedDate)] = value;
        }

        /// <summary>
        /// Whether a start checks for updates.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool checkForUpdate
        {
            get => (bool)this[nameof(checkForUpdate)];
            set => this[nameof(checkForUpdate)] = value;
        }

        /// <summary>
        /// The recent projects as XML, most recent first.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string recentProjects
        {
            get => (string)this[nameof(recentProjects)];
            set => this[nameof(recentProjects)] = value;
        }

        /// <summary>
        /// The project the program opens when it runs at startup.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string lastProjectPath
        {
            get => (string)this[nameof(lastProjectPath)];
            set => this[nameof(lastProjectPath)] = value;
        }

        /// <summary>
        /// Whether the program is in the user's Run key.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool runAtStartup
        {
            get => (bool)this[nameof(runAtStartup)];
            set => this[nameof(runAtStartup)] = value;
        }

        /// <summary>
        /// How the program starts from the Run key (normal, minimized, live).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("normal")]
        public string runAtStartupMode
        {
            get => (string)this[nameof(runAtStartupMode)];
            set => this[nameof(runAtStartupMode)] = value;
        }

        /// <summary>
        /// Art-Net universes shown in hexadecimal.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool displayArtnetHexadecimal
        {
            get => (bool)this[nameof(displayArtnetHexadecimal)];
            set => this[nameof(displayArtnetHexadecimal)] = value;
        }
    }
}
