/*
 * Helpers for tests: a way to pick an unused loopback port, a snapshot that puts HKLM registry
 * values back when disposed, a notification that counts its calls, and an in-memory
 * IRegistryHelper. A RegistrySnapshot must be built before the test changes its values and
 * disposed afterwards to restore them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Torritix.D3.Core.Helpers;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;

namespace Torritix.D3.Tests
{
    internal static class TestSupport
    {
        /// <summary>A loopback port no one listens on, for a stand-in server the test starts.</summary>
        public static int FreePort()
        {
            // Port 0 makes the OS choose an unused port; the listener is stopped at once so the
            // test's own server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>Registry values (HKLM key, name) that a test changes, with their kinds, to be put back.</summary>
    internal sealed class RegistrySnapshot : IDisposable
    {
        private readonly List<(string Key, string Name, object Value, RegistryValueKind Kind)> _values = new List<(string, string, object, RegistryValueKind)>();

        public RegistrySnapshot(IEnumerable<(string Key, string Name)> values)
        {
            foreach (var (key, name) in values)
            {
                // CreateSubKey opens the key, or creates it if absent, so k is not null; a key
                // created here is not removed by Dispose.
                using (var k = Registry.LocalMachine.CreateSubKey(key))
                {
                    var value = k.GetValue(name);
                    // A missing value is stored as null with kind Unknown, which tells Dispose to
                    // delete it. Otherwise the kind is kept so SetValue writes back the same type,
                    // for example a DWORD.
                    _values.Add((key, name, value, value == null ? RegistryValueKind.Unknown : k.GetValueKind(name)));
                }
            }
        }

        public void Dispose()
        {
            foreach (var (key, name, value, kind) in _values)
            {
                using (var k = Registry.LocalMachine.CreateSubKey(key))
                {
                    // Passing false to DeleteValue means no exception is thrown when the value is
                    // already gone.
                    if (value == null)
                        k.DeleteValue(name, false);
                    else
                        k.SetValue(name, value, kind);
                }
            }
        }
    }

    internal sealed class RecordingNgaNotification : INGAPluginNotification
    {
        public int Calls { get; private set; }

        /// <summary>
        /// Each notification adds one, so a test can compare Calls with how many notifications it
        /// expects.
        /// </summary>
        public void NGAPluginRegistryNotification() => Calls++;
    }

    internal sealed class MemoryRegistry : IRegistryHelper
    {
        /// <summary>
        /// Keyed by setting name; the typed GetSetting overloads cast the stored object, so reading
        /// a setting with a type other than the one saved throws InvalidCastException.
        /// </summary>
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public string GetFullRootKeyPath() => "Test";
        public void EnsureDefaultSubKeyExists() { }
        public bool SettingExists(string settingName) => _settings.ContainsKey(settingName);
        public void DeleteSetting(string settingName) => _settings.Remove(settingName);
        public void SaveSetting(string settingName, int settingValue) => _settings[settingName] = settingValue;
        public void SaveSetting(string settingName, DateTime settingValue) => _settings[settingName] = settingValue;
        /// <summary>
        /// No string SaveSetting exists, so this returns defaultValue for a missing name and throws
        /// for a name saved as int or DateTime.
        /// </summary>
        public string GetSetting(string settingName, string defaultValue) => _settings.TryGetValue(settingName, out var value) ? (string)value : defaultValue;
        public int GetSetting(string settingName, int defaultValue) => _settings.TryGetValue(settingName, out var value) ? (int)value : defaultValue;
        public DateTime GetSetting(string settingName, DateTime defaultValue) => _settings.TryGetValue(settingName, out var value) ? (DateTime)value : defaultValue;
        /// <summary>
        /// Fixed answers: no raw registry value is found, audit mode is off, OOBE is not in
        /// progress, and its completion date is DateTime.MinValue.
        /// </summary>
        public object GetValue(RegistryKey baseKey, string subKey, string valueName) => null;
        public bool SystemIsInAuditMode() => false;
        public DateTime GetOobeCompleteDateInUtc() => DateTime.MinValue;
        public bool SystemOobeIsInProgress() => false;
        public bool ValueExists(RegistryKey baseKey, string subKey, string valueName) => false;
    }
}
