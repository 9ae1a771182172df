/*
 * Builds a DeviceProfile for Windows step by step into a single shared object. It reads the geo id
 * through kernel32, then runs four WMI queries in turn for manufacturer/model, BIOS serial,
 * service tag and OS version/SKU, each in its own retry loop. It then takes the thread's UI
 * culture and reads the OOBE end timestamp from the registry through RegOpenKeyEx. The four WMI
 * sections are required and throw DeviceProfileQueryException when they keep failing. Geo,
 * language and OOBE failures are only logged and leave their fields null.
 */
#pragma warning disable 1591
using Torritix.Pla.SDKPlatformWrapper.Entites;
using Torritix.Pla.SDKPlatformWrapper.Exceptions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torritix.Pla.SDKPlatformWrapper.Product
{
    using Common = Torritix.Pla.P1.Common;

    /// <summary>
    /// Internal implementation of DeviceProfileReader for windows platform using WMI queries
    /// </summary>
    internal class WindowsDeviceProfile : IDeviceProfileReader
    {
        /// <summary>
        /// Returns the user's geo id for the requested geo class. An interop failure here throws
        /// and is caught by the caller.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true)]
        private static extern int GetUserGeoID(int geoId);

        private const int GEOCLASS_NATION = 16;

        /// <summary>
        /// A section throws only once its failure count exceeds this, so each WMI query gets up to
        /// four attempts.
        /// </summary>
        private const int MaxRetryCount = 3;

        /// <summary>
        /// The OOBE registry value is copied into this 16-byte layout of eight unsigned 16-bit
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            internal short Year;
            [MarshalAs(UnmanagedType.U2)]
            internal short Month;
            [MarshalAs(UnmanagedType.U2)]
            internal short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            internal short Day;
            [MarshalAs(UnmanagedType.U2)]
            internal short Hour;
            [MarshalAs(UnmanagedType.U2)]
            internal short Minute;
            [MarshalAs(UnmanagedType.U2)]
            internal short Second;
            [MarshalAs(UnmanagedType.U2)]
            internal short Milliseconds;
        }
        /// <summary>
        /// Access masks combined with bitwise OR in GetKeyFromKeyName. The two Wow64 members choose
        /// which registry view is opened.
        /// </summary>
        [Flags]
        private enum KeyAccess : uint
        {
            KeyRead = 131097,
            KeyWrite = 131078,
            KeyWow6464Key = 256,
            KeyWow6432Key = 512
        }

        /// <summary>
        /// This nested enum takes precedence over Microsoft.Win32.RegistryView inside this class
        /// and only decides which Wow64 flag is added.
        /// </summary>
        private enum RegistryView
        {
            Registry64,
            Registry32
        }

        /// <summary>
        /// Returns zero on success and writes the opened key handle into phkResult.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, uint ulOptions, KeyAccess samDesired, ref IntPtr phkResult);

        /// <summary>
        /// Every call queries WMI and the registry again, with no caching between calls.
        /// </summary>
        public DeviceProfile QueryOSToGetProfile()
        {
            return BuildDeviceProfile();
        }

        private DeviceProfile BuildDeviceProfile()
        {
            // The flag stays false while a section still needs another attempt, and becomes true
            // when the section has its data and the loop should stop.
            bool retry = false;
            int retryCount = 0;

            DeviceProfile newdeviceProfile = new DeviceProfile();
            newdeviceProfile.OsProfile = new OsProfile();

            #region Geo
            // A failure here is only logged, and GeoId stays null.
            try
            {
                newdeviceProfile.OsProfile.GeoId = GetUserGeoID(GEOCLASS_NATION).ToString();
            }
            catch (Exception exGeoID)
            {
                Common.SDKLogger.Error("An error occurred attempting to get geo ID.", exGeoID);
            }
            #endregion

            // The query objects are built once and reused on every retry attempt.
            SelectQuery deviceCompOptionsQuery = new SelectQuery("SELECT * FROM Win32_ComputerSystem");
            SelectQuery deviceSerialQuery = new SelectQuery("SELECT SerialNumber FROM Win32_BIOS");
            SelectQuery computerTagQuery = new SelectQuery("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            SelectQuery deviceOSQuery = new SelectQuery("SELECT * FROM Win32_OperatingSystem");

            #region Machine Manufacture and Model
            // Trace: a first failed attempt sets the count to 1, then 2, then 3; the fourth
            // failure makes it 4, which is greater than 3, so the section throws.
            while (retry == false)
            {
                try
                {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(deviceCompOptionsQuery))
                    {
                        // If WMI returns several instances, the values from the last one remain.
                        foreach (ManagementObject obj in search.Get())
                        {
                            // Loads the object's properties before they are read.
                            obj.Get();
                            // A null property makes ToString throw NullReferenceException. It is
                            // caught below and counts as a failed attempt.
                            newdeviceProfile.Manufacturer = obj["Manufacturer"].ToString();
                            newdeviceProfile.Model = obj["Model"].ToString();
                        }
                    }
                }
                catch (Exception exCompOptions)
                {
                    Common.SDKLogger.Error("An error occurred attempting to read device profile settings using WMI", exCompOptions);
                }

                // Both Manufacturer and Model must be non-empty for this section to finish.
                if (string.IsNullOrEmpty(newdeviceProfile.Manufacturer) ||
                                                            string.IsNullOrEmpty(newdeviceProfile.Model))
                {
                    retry = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    retry = true;
                }
                // The section throws only on a failed attempt after the count passes
                // MaxRetryCount. One success ends the loop without throwing.
                if (retry == false && retryCount > MaxRetryCount)
                {
                    throw new DeviceProfileQueryException("Failed to retrieve device profile details. Manufacturer detail is null");
                }
            }
            #endregion

            #region Machine Service Tag

            // Each section resets the flag and the counter, so each WMI query gets its own four
            // attempts.
            retry = false;
            retryCount = 0;

            while (retry == false)
            {
                try
                {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(deviceSerialQuery))
                    {
                        foreach (ManagementObject obj in search.Get())
                        {
                            // As with manufacturer, a null SerialNumber throws on ToString and
                            // counts as a failed attempt.
                            newdeviceProfile.SerialNumber = obj["SerialNumber"].ToString();
                        }
                    }
                }
                catch (Exception exSerial)
                {
                    Common.SDKLogger.Error(exSerial);
                }

                if (string.IsNullOrEmpty(newdeviceProfile.SerialNumber))
                {
                    retry = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    retry = true;
                }
                if (retry == false && retryCount > MaxRetryCount)
                {
                    throw new DeviceProfileQueryException("Failed to retrieve device profile detail. Device Serial number is null");
                }
            }

            retry = false;
            retryCount = 0;

            while (retry == false)
            {
                try
                {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(computerTagQuery))
                    {
                        foreach (ManagementObject obj in search.Get())
                        {
                            // The cast turns a null property into null without throwing. The empty
                            // check below still counts that as a failure.
                            newdeviceProfile.ServiceTag = (string)obj["IdentifyingNumber"];
                        }
                    }
                }
                catch (Exception exST)
                {
                    Common.SDKLogger.Error(exST);
                }

                if (string.IsNullOrEmpty(newdeviceProfile.ServiceTag))
                {
                    retry = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    retry = true;
                }
                if (retry == false && retryCount > MaxRetryCount)
                {
                    throw new DeviceProfileQueryException("Failed to retrieve device profile details. Device service tag is null");
                }
            }
            #endregion

            #region Machine OS

            retry = false;
            retryCount = 0;

            while (retry == false)
            {
                try
                {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(deviceOSQuery))
                    {
                        foreach (ManagementObject obj in search.Get())
                        {
                            obj.Get();
                            // Reading happens as above: a null Version or SKU throws inside the
                            // try and the attempt is logged.
                            newdeviceProfile.OsProfile.OsVersion = obj["Version"].ToString();
                            newdeviceProfile.OsProfile.OSSKU = obj["OperatingSystemSKU"].ToString();
                        }
                    }
                }
                catch (Exception exOS)
                {
                    Common.SDKLogger.Error("An error occurred attempting to read OS Details", exOS);
                }

                // Uses && rather than ||, so the section finishes once either the version or the
                // SKU is present, and retries only when both are empty.
                if (string.IsNullOrEmpty(newdeviceProfile.OsProfile.OsVersion) &&
                                                            string.IsNullOrEmpty(newdeviceProfile.OsProfile.OSSKU))
                {
                    retry = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    retry = true;
                }
                if (retry == false && retryCount > MaxRetryCount)
                {
                    throw new DeviceProfileQueryException("Failed to retrieve device profile derails. Device OS detail is null");
                }
            }
            #endregion

            #region OS Language
            try
            {
                // This is the UI culture of the calling thread, not a machine-wide setting; for
                // example "en-US" for US English.
                newdeviceProfile.OsProfile.OsLanguage = Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (Exception exOsLang)
            {
                Common.SDKLogger.Error(exOsLang);
            }
            #endregion

            #region OOBEDate
            try
            {
                // GetOobeCompleteDate catches its own errors and returns null, so this outer catch
                // covers anything that escapes it.
                newdeviceProfile.OsProfile.OobeDate = GetOobeCompleteDate();
            }
            catch (Exception exOobe)
            {
                Common.SDKLogger.Error("Oobe date exception", exOobe);
            }
            #endregion
            // Geo id, language and OOBE date may be null here, while the four WMI-backed sections
            // are known to be filled.
            return newdeviceProfile;
        }

        /// <summary>
        /// Reads the OOBE EndTimeStamp registry value as raw bytes, reinterprets it as SYSTEMTIME
        /// and formats it as UTC text. Null comes back when the value is missing or anything fails.
        /// </summary>
        private string GetOobeCompleteDate()
        {
            string oobeEndTimeStamp = null;
            try
            {
                // The cast throws InvalidCastException if the value is not binary, and the catch
                // below turns that into a null result.
                byte[] endTimeStamp = (byte[])GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp");
                if (endTimeStamp != null)
                {
                    SYSTEMTIME sysTime = new SYSTEMTIME();
                    // Equals 16 bytes, the size of the eight short fields.
                    int sizeInfo = Marshal.SizeOf(sysTime);
                    IntPtr ptrEnd = Marshal.AllocHGlobal(sizeInfo);
                    // Copies exactly 16 bytes. A shorter array makes Marshal.Copy throw, which the
                    // catch below turns into a null result.
                    Marshal.Copy(endTimeStamp, 0, ptrEnd, sizeInfo);
                    sysTime = (SYSTEMTIME)Marshal.PtrToStructure(ptrEnd, sysTime.GetType());
                    // The memory is freed right after the struct is read. An exception between
                    // allocation and this line skips the free.
                    Marshal.FreeHGlobal(ptrEnd);
                    // DayOfWeek is not used. Out-of-range fields such as a month of 0 make the
                    // DateTime constructor throw, which is caught below.
                    DateTime oobeEnd = new DateTime(sysTime.Year, sysTime.Month, sysTime.Day, sysTime.Hour, sysTime.Minute, sysTime.Second, sysTime.Milliseconds);
                    // The DateTime has Unspecified kind, so ToUniversalTime treats it as local
                    // time and shifts it by the machine's UTC offset before formatting.
                    oobeEndTimeStamp = oobeEnd.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            }
            catch (Exception exOobe)
            {
                Common.SDKLogger.Error("Error getting OOBE Complete date", exOobe);
            }

            return oobeEndTimeStamp;
        }

        /// <summary>
        /// Opens the key read-only, returns the named value, or null when the key cannot be opened,
        /// the value is absent or an error is logged.
        /// </summary>
        private object GetValue(String key, string valueName)
        {
            try
            {
                // The 64-bit view is tried first, and the 32-bit view is tried only when that
                // returns null.
                RegistryKey regKey = GetKeyFromKeyName(key, RegistryView.Registry64, isWritable: false)
                   ?? GetKeyFromKeyName(key, RegistryView.Registry32, isWritable: false);
                if (regKey != null)
                    using (regKey)
                        return regKey.GetValue(valueName);
            }
            catch (Exception exReg)
            {
                Common.SDKLogger.Error("Error retrieving registry value", exReg);
            }
            return null;
        }
        /// <summary>
        /// Splits a full path such as "HKEY_LOCAL_MACHINE\SOFTWARE\..." into its root name and
        /// subkey, maps the root to its predefined handle and opens the subkey with RegOpenKeyEx.
        /// Null comes back for an unknown root, a path with no subkey, or a failed open.
        /// </summary>
        private RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null)
                return null;

            int pf = keyName.IndexOf('\\');
            // The root name is upper-cased with the invariant culture, so "hkey_local_machine"
            // matches as well.
            string topKeyName = pf != -1 ? keyName.Substring(0, pf).ToUpper(System.Globalization.CultureInfo.InvariantCulture) : keyName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            UIntPtr pfKey = UIntPtr.Zero;
            // Each case label names the predefined root whose handle value it assigns. Any other
            // name leaves pfKey at zero.
            switch (topKeyName)
            {
                case "HKEY_CLASSES_ROOT":
                    pfKey = new UIntPtr(0x80000000u);
                    break;
                case "HKEY_CURRENT_USER":
                    pfKey = new UIntPtr(0x80000001u);
                    break;
                case "HKEY_LOCAL_MACHINE":
                    pfKey = new UIntPtr(0x80000002u);
                    break;
                case "HKEY_USERS":
                    pfKey = new UIntPtr(0x80000003u);
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    pfKey = new UIntPtr(0x80000004u);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    pfKey = new UIntPtr(0x80000005u);
                    break;
                case "HKEY_DYN_DATA":
                    pfKey = new UIntPtr(0x80000006u);
                    break;
            }

            if (pfKey == UIntPtr.Zero)
                return null;


            // A path with no backslash, even a valid root such as "HKEY_USERS", returns null
            // because there is no subkey to open.
            if (pf == -1 || pf == keyName.Length)
                return null;


            // Trace: for the OOBE path the backslash is at index 18, so the subkey is
            // "SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats".
            string subkey = keyName.Substring(pf + 1, keyName.Length - pf - 1);
            // For example, a read in the 32-bit view gives KeyRead | KeyWow6432Key.
            KeyAccess regSubKeySAM = (isWritable ? KeyAccess.KeyWrite : KeyAccess.KeyRead)
                | (view == RegistryView.Registry32 ? KeyAccess.KeyWow6432Key : KeyAccess.KeyWow6464Key);
            IntPtr hKey = IntPtr.Zero;
            // The SafeRegistryHandle is created with ownsHandle true, so disposing the returned
            // RegistryKey closes the native handle.
            if (RegOpenKeyEx(pfKey, subkey, 0, regSubKeySAM, ref hKey) == 0)
                return RegistryKey.FromHandle(new SafeRegistryHandle(hKey, true));

            return null;
        }
    }
}
#pragma warning restore 1591
