using System;
using Microsoft.Win32;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Settings go under a per-product root key. GetFullRootKeyPath adds Wow6432Node when the
    /// processor architecture is not 64-bit, so 32-bit and 64-bit views resolve to different paths.
    /// Each GetSetting overload returns its defaultValue when the setting is missing. Integer and
    /// DateTime settings are stored through separate overloads, so a setting must be read back with
    /// the same type it was saved with.
    /// </summary>
    public interface IRegistryHelper
    {
        /// <summary>
        /// Gets the complete Root key path for Torritix\Neon\Hsa and associates it with
        /// Wow6432Node if the processor architecture is not 64 bit.
        /// </summary>
        /// <returns>Root Key Path for Torritix\Neon\HSA</returns>
        string GetFullRootKeyPath();
        
        /// <summary>
        /// Ensures that a default subkey - Torritix\Neon is created if it does not exist.
        /// </summary>
        void EnsureDefaultSubKeyExists();

        /// <summary>
        /// Indicates whether or not the specified Setting Name key exists.
        /// </summary>
        /// <param name="settingName">Name of the Setting for which a key with the same name will be queried.</param>
        /// <returns>True/False</returns>
        bool SettingExists(string settingName);

        /// <summary>
        /// Deletes the specified setting if it exists.
        /// </summary>
        void DeleteSetting(string settingName);

        /// <summary>
        /// Saves the specified setting at the specified path
        /// at the current user level.
        /// </summary>
        /// <param name="settingName">field</param>
        /// <param name="settingValue">1234</param>
        void SaveSetting(string settingName, int settingValue);

        /// <summary>
        /// Saves the specified setting at the specified path
        /// at the current user level.
        /// </summary>
        /// <param name="settingName">field</param>
        /// <param name="settingValue">12:13 pm</param>
        void SaveSetting(string settingName, DateTime settingValue);

        /// <summary>
        /// Retrieves the specified setting if it exists at the
        /// Current user level.
        /// </summary>
        string GetSetting(string settingName, string defaultValue);

        /// <summary>
        /// Retrieves the specified setting if it exists at the
        /// Current user level.
        /// </summary>
        int GetSetting(string settingName, int defaultValue);

        /// <summary>
        /// Retrieves the specified setting if it exists at the
        /// Current user level.
        /// </summary>
        DateTime GetSetting(string settingName, DateTime defaultValue);

        /// <summary>
        /// Reads a value from the specified registry key.
        /// </summary>
        /// <param name="baseKey">Base key to read from Ex: Registry.LocalMachine</param>
        /// <param name="subKey">Subkey to read the value from</param>
        /// <param name="valueName">The name of the value to read</param>
        /// <returns>value from the registy key</returns>
        object GetValue(RegistryKey baseKey, string subKey, string valueName);

        /// <summary>
        /// Returns true if the current system is in audit mode
        /// </summary>
        bool SystemIsInAuditMode();

        /// <summary>
        /// Retrieves the OOBE Completion date in UTC
        /// </summary>
        DateTime GetOobeCompleteDateInUtc();

        /// <summary>
        /// Returns true if the current system OOBE is in progress
        /// </summary>
        bool SystemOobeIsInProgress();

        /// <summary>
        /// Returns true if the value exists on the registry key
        /// </summary>
        /// <param name="baseKey">Base registry key to search for Ex: Registry.LocalMachine</param>
        /// <param name="subKey">The sub key to search</param>
        /// <param name="valueName">The value name to search</param>
        /// <returns>True if exists false otherwise</returns>
        bool ValueExists(RegistryKey baseKey, string subKey, string valueName);

    }
}
