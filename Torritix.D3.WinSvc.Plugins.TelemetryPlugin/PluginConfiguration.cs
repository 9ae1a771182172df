/*
 * Static helpers used by Platinum: UpdateConfiguration writes four settings into app.config, with
 * the folder path followed by the current user's name and a slash, and GetCurrentUserName reads
 * the logged-in user under impersonation.
 */
using System;
using Torritix.D3.Core.Helpers;
using System.Collections.Generic;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    public class PluginConfiguration
    {
        /// <summary>
        /// Checks to make sure app.config has been updated with the most recent file paths and time intervals
        /// </summary>
        public static void UpdateConfiguration()
        {
            List<Tuple<string, string>> configuration =
                new List<Tuple<string, string>>();

            configuration.Add(new Tuple<string, string>("PlatinumRestartDelay", Properties.Settings.Default.PlatinumRestartDelay));
            configuration.Add(new Tuple<string, string>("PlatinumFolderPath", Properties.Settings.Default.PlatinumFolderPath + GetCurrentUserName() + "/"));
            configuration.Add(new Tuple<string, string>("BatchSendIntervalInSeconds", Properties.Settings.Default.BatchSendIntervalInSeconds));
            configuration.Add(new Tuple<string, string>("ProfileRefereshIntervalInSeconds", Properties.Settings.Default.ProfileRefereshIntervalInSeconds));

            foreach (Tuple<string, string> pair in configuration)
            {
                string appConfigValue = AppConfigurationHelper.GetAppSetting(pair.Item1);
                string settingValue   = pair.Item2;

                // A null setting is skipped, and a value already equal to app.config is not
                // rewritten, so only changed keys are updated.
                if (settingValue != null
                  && appConfigValue != settingValue)
                {
                    AppConfigurationHelper.UpdateAppSetting(pair.Item1, settingValue);
                }
            }
        }

        public static string GetCurrentUserName()
        {
            string userName = string.Empty;

            // userName stays empty if the impersonated action never assigns it; an empty name
            // makes the Platinum constructor stop before building a configuration.
            ImpersonationHelper.RunImpersonated(() =>
            {
                userName = ImpersonationHelper.GetLoggedInUser();
            }, "GetLoggedInUser");

            return userName;
        }
    }
}
