/*
 * Checks whether a registry key given as text exists. An HKLM or HKCU prefix, in short or long
 * form, selects that hive and is stripped from the path. Any other first segment stays part of the
 * path. Null, empty or any error while opening the key gives false.
 */
using System;
using Microsoft.Win32;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public static class CirrusEntitlementHelper
    {
        /// <summary>
        /// True when the registry key of an install instruction exists, e.g.
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\App" or "HKLM\SOFTWARE\Vendor\App"; a path without a
        /// hive is read under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool InstalledAccordingToRegistry(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath))
            {
                return false;
            }

            var baseKey = Registry.LocalMachine;
            var subKey = keyPath.Trim('\\');
            var separator = subKey.IndexOf('\\');
            // For example, "\HKCU\Software\X\" trims to "HKCU\Software\X", giving hive "HKCU" and
            // subkey "Software\X" under the current user, while "SOFTWARE\X" is kept whole.
            var hive = separator < 0 ? subKey : subKey.Substring(0, separator);

            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    subKey = separator < 0 ? string.Empty : subKey.Substring(separator + 1);
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    baseKey = Registry.CurrentUser;
                    subKey = separator < 0 ? string.Empty : subKey.Substring(separator + 1);
                    break;
            }

            try
            {
                using (var key = baseKey.OpenSubKey(subKey))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
