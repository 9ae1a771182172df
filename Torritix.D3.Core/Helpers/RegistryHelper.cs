/*
 * Stores and reads the application's settings as values under one HKEY_LOCAL_MACHINE subkey built
 * from the manufacturer and application names. It also answers several questions about Windows
 * setup state from system registry values. The SaveSetting, DeleteSetting and GetSetting overloads
 * first call EnsureDefaultSubKeyExists and then open the subkey again. Integers are stored as
 * DWORDs and dates as yyyyMMdd strings, which the date reader parses back by position. Read
 * failures are logged, and the caller's default is returned. The static GetKeyFromKeyName opens a
 * key from a full hive-prefixed path through RegOpenKeyEx with an explicit 32- or 64-bit view.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Serilog;
using System.Security.Principal;

namespace Torritix.D3.Core.Helpers
{
    public class RegistryHelper : IRegistryHelper
    {
        #region Private Fields

        private readonly RegistryKey _defaultBaseKey = Registry.LocalMachine;
        /// <summary>
        /// The path is relative to the base key, so joining the two gives the path that
        /// GetFullRootKeyPath returns.
        /// </summary>
        private readonly string _defaultSubKey = @"SOFTWARE\" + Constants.File.ManufacturerName + @"\" + Constants.File.AppName;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout of eight 16-bit fields in this order, so the raw
        /// registry bytes can be copied directly onto it. Marshal.SizeOf gives 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;
        }

        /// <summary>
        /// RegistryKey.Name for LocalMachine is HKEY_LOCAL_MACHINE, giving
        /// HKEY_LOCAL_MACHINE\SOFTWARE\&lt;manufacturer&gt;\&lt;app&gt;.
        /// </summary>
        public string GetFullRootKeyPath()
        {
            return _defaultBaseKey.Name + "\\" + _defaultSubKey;
        }

        /// <summary>
        /// The key is opened read-only first, so the usual case of an existing key needs no write
        /// access. Only a missing key is reopened for writing and created. Errors, such as lacking
        /// rights to create under HKLM, are logged and swallowed, so callers may still find no key
        /// afterwards.
        /// </summary>
        public void EnsureDefaultSubKeyExists()
        {
            try
            {
                using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey))
                {
                    if (subkey != null)
                    {
                        return;
                    }
                }

                using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey, true))
                {
                    if (subkey == null)
                    {
                        // CreateSubKey returns an open key that is not needed here, so it is
                        // disposed at once.
                        _defaultBaseKey.CreateSubKey(_defaultSubKey)?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error ensuring that default registry settings key exists: {0} (user: {1})", ex.Message, Environment.UserName), ex);
            }
        }

        public bool SettingExists(string settingName)
        {
            return ValueExists(_defaultBaseKey, _defaultSubKey, settingName);
        }

        /// <summary>
        /// The value is stored as a DWORD so that the int GetSetting overload can unbox it.
        /// </summary>
        public void SaveSetting(string settingName, int settingValue)
        {
            EnsureDefaultSubKeyExists();
            using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey, true))
            {
                try
                {
                    subkey.SetValue(settingName, settingValue, RegistryValueKind.DWord);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("Error saving setting: {0} {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Only the date part is kept: the time of day is dropped, and the DateTime reader rebuilds
        /// midnight of that day.
        /// </summary>
        public void SaveSetting(string settingName, DateTime settingValue)
        {
            EnsureDefaultSubKeyExists();
            using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey, true))
            {
                try
                {
                    subkey.SetValue(settingName, settingValue.ToString("yyyyMMdd"), RegistryValueKind.String);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("Error saving setting: {0} {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// DeleteValue throws for a value that does not exist, so deleting an absent setting is
        /// logged as an error instead of passing silently.
        /// </summary>
        public void DeleteSetting(string settingName)
        {
            EnsureDefaultSubKeyExists();
            try
            {
                using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey, true))
                {
                    subkey.DeleteValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting setting '{0}': {1}", settingName, ex);
            }
        }

        /// <summary>
        /// A null default becomes an empty string, so this overload never returns null. A value of
        /// another type, such as a DWORD, fails the cast and falls back to the default after
        /// logging.
        /// </summary>
        public string GetSetting(string settingName, string defaultValue)
        {
            EnsureDefaultSubKeyExists();
            defaultValue = defaultValue ?? "";

            using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey))
            {
                try
                {
                    if (subkey != null)
                    {
                        var value = (string)subkey.GetValue(settingName);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving setting '{0}': {1}", settingName, ex);
                }
            }

            return defaultValue;
        }

        public int GetSetting(string settingName, int defaultValue)
        {
            EnsureDefaultSubKeyExists();

            using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey))
            {
                try
                {
                    if (subkey != null)
                    {
                        // GetValue supplies the default when the value is missing. A value stored
                        // as a string rather than a DWORD fails the unbox, is logged, and the
                        // default is returned.
                        return (int)subkey.GetValue(settingName, defaultValue);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving setting '{0}': {1}", settingName, ex);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// The stored text is parsed by fixed positions: characters 0-3 give the year, 4-5 the
        /// month and 6-7 the day. A missing value, or text that is too short or not numeric,
        /// throws, is logged and yields the default.
        /// </summary>
        public DateTime GetSetting(string settingName, DateTime defaultValue)
        {
            EnsureDefaultSubKeyExists();

            using (var subkey = _defaultBaseKey.OpenSubKey(_defaultSubKey))
            {
                try
                {
                    if (subkey != null)
                    {
                        var value = (string)subkey.GetValue(settingName);
                        var year = int.Parse(value.Substring(0, 4));
                        var month = int.Parse(value.Substring(4, 2));
                        var day = int.Parse(value.Substring(6, 2));

                        return new DateTime(year, month, day);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving setting '{0}': {1}", settingName, ex);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns null both when the subkey or value is missing and when the read fails, so
        /// callers see the two cases alike.
        /// </summary>
        public object GetValue(RegistryKey baseKey, string subKey, string valueName)
        {
            using (var innerKeyResult = baseKey.OpenSubKey(subKey))
            {
                try
                {
                    if (innerKeyResult != null)
                    {
                        return innerKeyResult.GetValue(valueName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving registry value.", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// A missing subkey and a missing value both give false.
        /// </summary>
        public bool ValueExists(RegistryKey baseKey, string subKey, string valueName)
        {
            using (var innerKeyResult = baseKey.OpenSubKey(subKey))
            {
                if (innerKeyResult?.GetValue(valueName) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The machine counts as not yet completed unless ImageState reads exactly
        /// IMAGE_STATE_COMPLETE, and a missing value counts as not complete.
        /// </summary>
        public bool SystemIsInAuditMode()
        {
            var result = GetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState");

            return result == null || (string)result != "IMAGE_STATE_COMPLETE";
        }

        /// <summary>
        /// True only when OOBEInProgress exists and holds the DWORD 1.
        /// </summary>
        public bool SystemOobeIsInProgress()
        {
            var result = GetValue(Registry.LocalMachine, @"SYSTEM\Setup", "OOBEInProgress");

            return result != null && (int)result == 1;
        }

        private static DateTime _oobeOverrideDateTime = DateTime.MinValue;

        /// <summary>
        /// Reads the binary EndTimeStamp value from the 64-bit view of the OOBE stats key and
        /// copies it onto a SYSTEMTIME through unmanaged memory. A UTC DateTime is then built from
        /// the copied fields. A missing value, or any failure such as a missing key, data shorter
        /// than the structure or out-of-range fields, returns DateTime.MinValue.
        /// </summary>
        public DateTime GetOobeCompleteDateInUtc()
        {
            DateTime oobeCompleteTime = DateTime.MinValue;

            try
            {
                byte[] registryData = null;

                // Open the base key for a 64-bit registry view from the Local Machine
                using (RegistryKey oobeStatsKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats"))
                {
                    registryData = (byte[])oobeStatsKey.GetValue("EndTimeStamp");
                }

                if (registryData != null)
                {
                    SYSTEMTIME systemTime = new SYSTEMTIME();
                    // The size is 16, so exactly that many bytes are copied, and any extra bytes
                    // in the value are ignored.
                    int structureSize = Marshal.SizeOf(systemTime);
                    IntPtr structPtr = Marshal.AllocHGlobal(structureSize);

                    try
                    {
                        Marshal.Copy(registryData, 0, structPtr, structureSize);
                        systemTime =
                            (SYSTEMTIME)Marshal.PtrToStructure(structPtr, systemTime.GetType());
                    }
                    finally
                    {
                        // The buffer is freed in finally so it is released even when the copy or
                        // the conversion throws.
                        Marshal.FreeHGlobal(structPtr);
                    }

                    // DayOfWeek is not used because DateTime derives it, and the stored fields are
                    // taken as UTC.
                    oobeCompleteTime = new DateTime(systemTime.Year, systemTime.Month, systemTime.Day, systemTime.Hour, systemTime.Minute, systemTime.Second, systemTime.Milliseconds, DateTimeKind.Utc);
                }
            }
            catch (Exception)
            {

            }

            return oobeCompleteTime;
        }
        #endregion Public Methods

        #region Microsoft Internal Methods

        /// <summary>
        /// Splits the name at the first backslash: the upper-cased part before it picks a
        /// predefined hive handle, and the rest becomes the subkey path. Example:
        /// "hkey_local_machine\SOFTWARE\X" maps to hive 0x80000002 with subkey "SOFTWARE\X". An
        /// unknown hive or a failed RegOpenKeyEx gives null, and the error code is not passed on.
        /// </summary>
        public static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null)
            {
                return null;
            }

            int colIndex = keyName.IndexOf('\\');
            string keyNameKeyPart = colIndex != -1 ? keyName.Substring(0, colIndex).ToUpper(CultureInfo.InvariantCulture) : keyName.ToUpper(CultureInfo.InvariantCulture);

            UIntPtr keyOffset = UIntPtr.Zero;
            switch (keyNameKeyPart)
            {
                case @"HKEY_CURRENT_USER":
                    keyOffset = new UIntPtr(0x80000001u);
                    break;

                case @"HKEY_LOCAL_MACHINE":
                    keyOffset = new UIntPtr(0x80000002u);
                    break;

                case @"HKEY_CLASSES_ROOT":
                    keyOffset = new UIntPtr(0x80000000u);
                    break;

                case @"HKEY_USERS":
                    keyOffset = new UIntPtr(0x80000003u);
                    break;

                case @"HKEY_PERFORMANCE_DATA":
                    keyOffset = new UIntPtr(0x80000004u);
                    break;

                case @"HKEY_CURRENT_CONFIG":
                    keyOffset = new UIntPtr(0x80000005u);
                    break;

                case @"HKEY_DYN_DATA":
                    keyOffset = new UIntPtr(0x80000006u);
                    break;
            }

            if (keyOffset == UIntPtr.Zero)
            {
                return null;
            }

            // A bare hive name such as HKEY_USERS has no subkey part, so it returns null instead
            // of the hive itself.
            if (colIndex == -1 || colIndex == keyName.Length)
            {
                return null;
            }

            string subKeyName = keyName.Substring(colIndex + 1, (keyName.Length - colIndex) - 1);
            // The access mask joins read or write rights with a view flag: Registry32 adds 0x200
            // and Registry64 adds 0x100. Example: writable in the 64-bit view gives 0x20006 |
            // 0x100 = 0x20106.
            var access = (KeyAccess)((uint)(isWritable ? KeyAccess.KeyWrite : KeyAccess.KeyRead) | (uint)(view == RegistryView.Registry32 ? KeyAccess.KeyWow6432Key : KeyAccess.KeyWow6464Key));

            IntPtr keyHandle = IntPtr.Zero;
            int errorCode = RegOpenKeyEx(keyOffset, subKeyName, 0u, access, ref keyHandle);
            if (errorCode == 0)
            {
                // The handle is wrapped with ownsHandle true, so disposing the returned
                // RegistryKey closes it.
                return RegistryKey.FromHandle(new SafeRegistryHandle(keyHandle, true));
            }

            return null;
        }

        [DllImport("Advapi32.dll", SetLastError = true, EntryPoint = "RegOpenKeyEx")]
        private static extern int RegOpenKeyEx(
            UIntPtr hkey,
            string lpSubKey,
            uint ulOptions,
            KeyAccess samDesired,
            ref IntPtr phkResult);

        /// <summary>
        /// This nested enum hides Microsoft.Win32.RegistryView inside the class.
        /// GetKeyFromKeyName's view parameter therefore uses it, while GetOobeCompleteDateInUtc
        /// names the framework type in full.
        /// </summary>
        public enum RegistryView
        {
            Registry64,
            Registry32
        }

        /// <summary>
        /// The values match the Win32 KEY_READ, KEY_WRITE, KEY_WOW64_64KEY and KEY_WOW64_32KEY
        /// access masks that RegOpenKeyEx expects.
        /// </summary>
        [Flags]
        private enum KeyAccess : uint
        {
            KeyRead = 0x20019,
            KeyWrite = 0x20006,
            KeyWow6464Key = 0x100,
            KeyWow6432Key = 0x200
        }
        #endregion Microsoft Internal Methods
    }
}
