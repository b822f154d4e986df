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
    }
}
