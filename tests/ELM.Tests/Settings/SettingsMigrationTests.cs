using System;
using System.Configuration;
using System.IO;
using ELM.Model;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The first start after an upgrade carries the older program's user.config over to ELM's settings.
    /// </summary>
    public class SettingsMigrationTests
    {
        [Fact]
        public void AnOlderUserConfigIsMigratedAndItsValuesReadBackBySettings()
        {
            string root = Path.Combine(Path.GetTempPath(), "elm-settings-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(root, "TalmeZa", "TalmeZa.exe_Url_x", "1.0.0.0", "user.config");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Laid out as the older version's settings write it: the section declared under its own name.
            File.WriteAllText(file, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
    <configSections>
        <sectionGroup name=""userSettings"" type=""System.Configuration.UserSettingsGroup, System.Configuration.ConfigurationManager"">
            <section name=""TalmeZa.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System.Configuration.ConfigurationManager"" allowExeDefinition=""MachineToLocalUser"" requirePermission=""false"" />
        </sectionGroup>
    </configSections>
    <userSettings>
        <TalmeZa.Properties.Settings>
            <setting name=""lastProjectDir"" serializeAs=""String"">
                <value>C:\Shows</value>
            </setting>
        </TalmeZa.Properties.Settings>
    </userSettings>
</configuration>");
            // The migration looks under the per-user data folders, which follow these variables here.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
            try
            {
                SettingsMigration.MigrateUserConfigsInPlace();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }

            // Read as the settings provider reads a user's file.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(root, "none.config"), RoamingUserConfigFilename = Path.Combine(root, "none.config"), LocalUserConfigFilename = file };
            var section = (ClientSettingsSection)ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.PerUserRoamingAndLocal)
                .GetSection("userSettings/ELM.Properties.Settings");
            Assert.Equal(@"C:\Shows", section.Settings.Get("lastProjectDir").Value.ValueXml.InnerText);
            Directory.Delete(root, true);
        }
    }
}
