using System;
using System.Configuration;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Reads and writes the appSettings of the running program's .config file (the one this
    /// AppDomain reads them from).
    /// </summary>
    public static class AppConfigurationHelper
    {
        public static string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Sets (or adds) the key in the .config file and reloads appSettings, so later reads see
        /// the new value.
        /// </summary>
        public static void UpdateAppSetting(string key, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;

            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }

            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
