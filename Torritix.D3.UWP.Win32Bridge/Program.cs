/*
 * Acts as the Win32 side of a UWP package. It reads request flags from the app's LocalSettings,
 * does the desktop-only work each flag asks for, and writes the results back to LocalSettings for
 * the caller to read. Main handles three requests in a fixed order: gather device information from
 * WMI, the registry and kernel32; check the status of the Windows service named by
 * Constants.LocalSettings.AppName; and download, signature-check and install the service package.
 * The static string fields cache gathered values, with string.Empty meaning not read yet.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Configuration;
using Microsoft.Win32;
using System.Globalization;
using Windows.Storage;
using System.Threading;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.D3.WinSvc.Security;

namespace Torritix.D3.UWP.Win32Bridge
{
    class Program
    {
        /// <summary>
        /// Captured when the type initializes and used by Main to read the flags.
        /// WriteToLocalSettings goes through ApplicationData.Current instead.
        /// </summary>
        private static readonly ApplicationDataContainer LocalSettings = ApplicationData.Current.LocalSettings;
        /// <summary>
        /// Per-process cache. GetDeviceInfo and the getters treat exactly string.Empty as not yet
        /// read, so a value that stays empty is queried again on the next call.
        /// </summary>
        private static string _serviceTag = string.Empty;
        private static string _platformName = string.Empty;
        private static string _languageCultureName = string.Empty;
        private static string _osVersion = string.Empty;
        private static string _osOtherId = string.Empty;
        private static string _ocd = string.Empty;
        private static string _geoId = string.Empty;

        /// <summary>
        /// Eight 16-bit fields in sequence, 16 bytes in all, laid out as the Win32 SYSTEMTIME.
        /// GetOobeCompleteDate copies raw registry bytes onto it, so the field order and sizes must
        /// not change.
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
        };

        /// <summary>
        /// The members take the implicit values 0 to 3, and the native call writes the state by
        /// reference, so their order must stay as it is.
        /// </summary>
        public enum _SL_GENUINE_STATE
        {
            SL_GEN_STATE_IS_GENUINE,
            SL_GEN_STATE_INVALID_LICENSE,
            SL_GEN_STATE_TAMPERED,
            SL_GEN_STATE_LAST
        };

        public class Browser
        {
            public string Name;
            public string Version;
        }

        /// <summary>
        /// IsTestDevice uses only the state written back through pGenuineState.
        /// </summary>
        [DllImport("Slwga.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int SLIsGenuineLocal(ref Guid pAppId, ref _SL_GENUINE_STATE pGenuineState, IntPtr pUIOptions);

        /// <summary>
        /// Returns the geo id as an int; GetGeoId stores it as decimal text.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoClass);

        /// <summary>
        /// The Win32 GEOCLASS_NATION value, which asks GetUserGeoID for the nation rather than a
        /// region.
        /// </summary>
        private const int GEOCLASS_NATION = 16;

        /// <summary>
        /// A request runs only when its flag holds its own name, for example Values["WinSvc"] equal
        /// to "WinSvc". The DeviceInfo and WinSvc flags are cleared to "" before the work starts,
        /// so each is spent even if the work fails.
        /// </summary>
        static void Main(string[] args)
        {
            if (LocalSettings?.Values["DeviceInfo"] != null && LocalSettings?.Values["DeviceInfo"].ToString() == "DeviceInfo")
            {
                WriteToLocalSettings("DeviceInfo", "");
                GetDeviceInfo();
            }
            if (LocalSettings?.Values["WinSvc"] != null && LocalSettings?.Values["WinSvc"].ToString() == "WinSvc")
            {
                WriteToLocalSettings("WinSvc", "");
                VerifyWindowsService();
            }
            // This flag is not cleared here. InstallWindowsService overwrites it with a result
            // code, which no longer equals "WinSvcInstall", so the request does not run again on
            // the next launch.
            if (LocalSettings?.Values["WinSvcInstall"] != null && LocalSettings?.Values["WinSvcInstall"].ToString() == "WinSvcInstall")
            {
                InstallWindowsService();
            }
        }

        /// <summary>
        /// Obtains system device and OS information, then writes values to LocalSettings
        /// </summary>
        private static void GetDeviceInfo()
        {
            // The getters catch their own failures, so an exception here most likely comes from a
            // write. Any keys after the failing write are then left unwritten.
            try
            {
                // Each getter runs only while its field is empty. The getters fill the static
                // fields, and their return values are not used here.
                if (_serviceTag == string.Empty)
                {
                    GetServiceTag();
                }
                if (_ocd == string.Empty)
                {
                    GetOobeCompleteDate();
                }
                if (_languageCultureName == string.Empty)
                {
                    GetLanguageCultureName();
                }
                if (_osVersion == string.Empty)
                {
                    GetOsVersion();
                }
                // GetOsVersion fills _osOtherId too, since both come from one GetOsInfo query, so
                // this call is skipped when that query succeeded.
                if (_osOtherId == string.Empty)
                {
                    OsSku();
                }
                if (_platformName == string.Empty)
                {
                    GetPlatformName();
                }
                if (_geoId == string.Empty)
                {
                    GetGeoId();
                }

                // Every key is written even when its value is still empty, so a reader finds ""
                // rather than a value left from an earlier run.
                WriteToLocalSettings(Constants.LocalSettings.ServiceTag, _serviceTag);
                WriteToLocalSettings(Constants.LocalSettings.PlatformName, _platformName);
                WriteToLocalSettings(Constants.LocalSettings.LanguageCultureName, _languageCultureName);
                // _ocd is stored without the time suffix that GetOobeCompleteDate adds, for
                // example "2018-1-5".
                WriteToLocalSettings(Constants.LocalSettings.OCD, _ocd);
                WriteToLocalSettings(Constants.LocalSettings.OsVersion, _osVersion);
                WriteToLocalSettings(Constants.LocalSettings.OsSku, _osOtherId);
                WriteToLocalSettings(Constants.LocalSettings.GeoId, _geoId);
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Gets OS complete (oobe) date. Format: 2018-11-13T00:00:00.00Z
        /// </summary>
        public static string GetOobeCompleteDate()
        {
            if (_ocd == string.Empty)
            {
                try
                {
                    byte[] binData = null;
                    // The 64-bit view is opened explicitly so that a 32-bit process reads the real
                    // HKLM SOFTWARE key rather than the redirected WOW6432Node copy.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats"))
                    {
                        // If the Stats key is missing, key?. leaves binData null, which leads to
                        // the 2000-1-1 fallback. A value of another type makes the cast throw, and
                        // the catch below absorbs that.
                        binData = (byte[])key?.GetValue("EndTimeStamp");
                    }

                    if (binData != null)
                    {
                        SYSTEMTIME st = new SYSTEMTIME();
                        // Marshal.SizeOf gives 16 here. The first 16 bytes of the registry value
                        // are copied to unmanaged memory and read back as the struct. A value
                        // shorter than 16 bytes makes Marshal.Copy throw, and the catch below
                        // absorbs that.
                        int sysTimeStructSize = Marshal.SizeOf(st);
                        IntPtr ptr = Marshal.AllocHGlobal(sysTimeStructSize);
                        Marshal.Copy(binData, 0, ptr, sysTimeStructSize);
                        st = (SYSTEMTIME)Marshal.PtrToStructure(ptr, st.GetType());
                        Marshal.FreeHGlobal(ptr);
                        // The parts are joined without zero padding, and DayOfWeek and the time
                        // fields are dropped. Year 2018, month 1, day 5 gives "2018-1-5".
                        _ocd = st.Year + "-" + st.Month + "-" + st.Day;
                    }
                    else
                    {
                        // Used when the EndTimeStamp value is absent.
                        _ocd = "2000-1-1";
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }

            // The suffix is added on each call but never stored, so _ocd keeps only the date part.
            return _ocd + "T00:00:00.00Z";
        }

        /// <summary>
        /// Gets the culture-specific string the current system UI culture
        /// </summary>
        /// <returns>Returns a string representing the system's current UI culture.</returns>
        private static string GetLanguageCultureName()
        {
            if (_languageCultureName == string.Empty)
            {
                // The default is set before the try, so a failing lookup still leaves a value.
                // Because the field is then no longer empty, the lookup is not tried again.
                _languageCultureName = "en-US"; // Set default value.

                try
                {
                    _languageCultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                }
                catch (Exception)
                {
                    // Use default value.
                }
            }

            return _languageCultureName;
        }

        /// <summary>
        /// Gets the product line from the device platform name
        /// </summary>
        /// <returns>Returns a string representing the product line, or the platform name if none matches.</returns>
        public static string GetLOB()
        {
            // Upper-cases the platform name and tests the substrings below in order; the first
            // match wins. For example, "XPS 13 9360" gives "XPS", and a name containing both
            // "VOSTRO" and "OPTIPLEX" gives "Vostro".
            try
            {
                string platformName = GetPlatformName();

                if (platformName.ToUpper().Contains("LOB")) { return "LOB"; }
                if (platformName.ToUpper().Contains("INSPIRON")) { return "Inspiron"; }
                if (platformName.ToUpper().Contains("VENUE")) { return "Venue"; }
                if (platformName.ToUpper().Contains("LATITUDE")) { return "Latitude"; }
                if (platformName.ToUpper().Contains("XPS")) { return "XPS"; }
                if (platformName.ToUpper().Contains("VOSTRO")) { return "Vostro"; }
                if (platformName.ToUpper().Contains("PRECISION")) { return "Precision"; }
                if (platformName.ToUpper().Contains("CYBEREL")) { return "Cyberel"; }
                if (platformName.ToUpper().Contains("OPTIPLEX")) { return "Optiplex"; }
            }
            catch (Exception)
            {
                // Ignore
            }

            // Reached when nothing matches. Returns the cached raw platform name, which is empty
            // if WMI gave none.
            return _platformName; // Default.
        }

        /// <summary>
        /// Gets device model (and specific chassis) name
        /// </summary>
        /// <returns>Returns string of device specific model and chassis type (i.e. "XPS 13" or "Inspiron Desktop (5675)")</returns>
        public static string GetPlatformName()
        {
            try
            {
                // WMI is queried only while the cache is empty. The loop keeps the Name of the
                // last product row, and a null Name stores "", so the next call queries again.
                if (_platformName == string.Empty)
                {
                    ManagementObjectSearcher searcherBoard = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");

                    foreach (ManagementObject board in searcherBoard.Get())
                    {
                        _platformName = board["Name"] != null ? board["Name"].ToString().Trim() : string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            return _platformName;
        }

        /// <summary>
        /// Gets device service tag (or serial number if not a Torritix). Uses multiple methods to attempt a valid value.
        /// </summary>
        /// <returns>Device identifier or serial number</returns>
        public static string GetServiceTag()
        {
            // Four WMI sources are tried in turn, each only while the current value fails
            // ValidateServiceTag. A source may overwrite _serviceTag even with a value that does
            // not pass, so after all four the field holds whatever the last source that ran
            // produced.
            try
            {
                // Default method 1
                try
                {
                    // A cached tag that already passes validation skips all four queries.
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcherSerialNumber = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");

                        foreach (ManagementObject serialNumber in searcherSerialNumber.Get())
                        {
                            // A null property makes Trim throw. The inner catch absorbs that, and
                            // the next source is tried.
                            _serviceTag = ((string)serialNumber["IdentifyingNumber"]).Trim(); // Tag format: 24A8VA1ZZLAB1335374X99

                            serialNumber.Dispose();

                            // The loop stops at the first row with a non-empty value; an empty
                            // value moves on to the next row.
                            if (_serviceTag != string.Empty)
                            {
                                break;
                            }
                        }

                        searcherSerialNumber.Dispose();
                    }
                }
                catch
                {
                    // Ignore Exception
                }


                // Method 2 Win32_BIOS
                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcherSerialNumber = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");

                        foreach (ManagementObject serialNumber in searcherSerialNumber.Get())
                        {
                            _serviceTag = ((string)serialNumber["SerialNumber"]).Trim(); // Tag format: 24A8VA1ZZLAB1335374X99

                            serialNumber.Dispose();

                            if (_serviceTag != string.Empty)
                            {
                                break;
                            }
                        }

                        searcherSerialNumber.Dispose();
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }

                // Method 3 Win32_SystemEnclosure
                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcherSerialNumber = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");

                        foreach (ManagementObject serialNumber in searcherSerialNumber.Get())
                        {
                            _serviceTag = ((string)serialNumber["SerialNumber"]).Trim(); // Tag format: 24A8VA1ZZLAB1335374X99

                            serialNumber.Dispose();

                            if (_serviceTag != string.Empty)
                            {
                                break;
                            }
                        }

                        searcherSerialNumber.Dispose();
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }


                // Method 4 Win32_Baseboard
                try
                {
                    if (!ValidateServiceTag(_serviceTag))
                    {
                        ManagementObjectSearcher searcherSerialNumber = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_Baseboard");

                        foreach (ManagementObject serialNumber in searcherSerialNumber.Get())
                        {
                            _serviceTag = ((string)serialNumber["SerialNumber"]).Trim(); // Tag format: Torritix Inc./24A8VA1,A01/1512121335370

                            serialNumber.Dispose();

                            if (_serviceTag != string.Empty)
                            {
                                // Splits on '/', '.' and ',' and keeps the third piece. "Torritix
                                // Inc./24A8VA1,A01/1512121335370" gives "Torritix Inc", "",
                                // "24A8VA1", …, so the tag is "24A8VA1". With fewer than three
                                // pieces, the index throws and the whole trimmed serial stays in
                                // the field.
                                _serviceTag = _serviceTag.Split('/', '.', ',')[2];

                                break;
                            }
                        }

                        searcherSerialNumber.Dispose();
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }

                ValidateServiceTag(_serviceTag);
            }
            catch (Exception)
            {
                // Ignore
            }

            return _serviceTag;
        }

        /// <summary>
        /// Accepts 1 to 7 ASCII letters or digits. "24A8VA1" passes. "24A8VA1ZZ" (9 characters),
        /// "AB-123", null, "" and whitespace all fail.
        /// </summary>
        public static bool ValidateServiceTag(string serviceTag)
        {
            if (string.IsNullOrWhiteSpace(serviceTag))
            {
                return false;
            }

            try
            {
                Regex lettersAndNumbersOnlyRegex = new Regex("^[a-zA-Z0-9]*$");

                if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag) || serviceTag.Length > 7 || !lettersAndNumbersOnlyRegex.IsMatch(serviceTag))
                {
                    // Invalid service tag, omit and continue.
                    return false;
                }
                else
                {
                    return true;
                }

            }
            catch (Exception)
            {
                // No update
                return false;
            }

        }


        /// <summary>
        /// Gets OS version
        /// </summary>
        public static string GetOsVersion()
        {
            // Delegates to GetOsInfo, which fills both _osVersion and _osOtherId from one query.
            if (_osVersion == string.Empty)
            {
                GetOsInfo();
            }

            return _osVersion;
        }

        /// <summary>
        /// Gets OS other id (SKU)
        /// </summary>
        private static string OsSku()
        {
            if (_osOtherId == string.Empty)
            {
                GetOsInfo();
            }

            return _osOtherId;
        }

        /// <summary>
        /// Gets OS version and SKU
        /// </summary>
        private static void GetOsInfo()
        {
            // If several rows come back, the last row's values remain. The (uint) unbox needs the
            // SKU to arrive as UInt32; any other type throws after _osVersion has been set, so the
            // version is kept and the SKU stays empty.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                foreach (ManagementObject wmi in searcher.Get())
                {
                    _osVersion = (string)wmi["Version"];
                    _osOtherId = ((uint)wmi["OperatingSystemSKU"]).ToString();
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Gets the default browser path
        /// </summary>
        /// <returns>Path of the default browser, or an empty string</returns>
        private static string GetDefaultBrowserPath()
        {
            string browser = string.Empty;
            RegistryKey key = null;

            // Reads the default value of the HKCR http open command first. The per-user http
            // UrlAssociations key is tried only when that key is absent.
            try
            {
                // try location of default browser path in XP
                key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                // try location of default browser path in Vista
                if (key == null)
                {
                    key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
                }

                if (key != null)
                {
                    // trim off quotes
                    var browserObject = key.GetValue(null) as string;

                    if (browserObject != null)
                    {
                        // The text is lower-cased and its quotes removed, then cut after the last
                        // ".exe". For example, "C:\Web\web.exe" -url "%1" becomes c:\web\web.exe.
                        // If ".exe" does not occur, LastIndexOf gives -1, and only the first three
                        // characters remain.
                        browser = browserObject.ToLower().Replace("\"", "");

                        if (!browser.EndsWith("exe"))
                        {
                            //get rid of everything after the ".exe"
                            browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                        }
                    }

                    key.Close();
                }
            }
            catch
            {
                // Any failure gives an empty string.
                return string.Empty;
            }

            return browser;
        }

        /// <summary>
        /// Gets country geo id from the user's location setting.
        /// Geo id represents the country/region from which the operating system is being run.
        /// </summary>
        private static string GetGeoId()
        {
            try
            {
                if (_geoId == string.Empty)
                {
                    // A failing call is caught and leaves the field empty, so the next call tries
                    // again.
                    _geoId = GetUserGeoID(GEOCLASS_NATION).ToString();
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            return _geoId;
        }

        /// <summary>
        /// Endpoint for .NET Framework detection, returns an object with the installed .NET Framework versions
        /// </summary>
        private static Collection<Version> InstalledDotNetVersions()
        {
            // Walks each subkey of the NDP key and checks it and its Client and Full children, so
            // one version can appear up to three times before de-duplication.
            Collection<System.Version> versions = new Collection<System.Version>();
            RegistryKey netFXKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");

            if (netFXKey != null)
            {
                foreach (string versionKeyName in netFXKey.GetSubKeyNames())
                {
                    // GetDotNetVersion ignores null keys, so a version key without a Client or
                    // Full child adds nothing for that child.
                    GetDotNetVersion(netFXKey.OpenSubKey(versionKeyName), versionKeyName, versions);
                    GetDotNetVersion(netFXKey.OpenSubKey(versionKeyName).OpenSubKey("Client"), versionKeyName, versions);
                    GetDotNetVersion(netFXKey.OpenSubKey(versionKeyName).OpenSubKey("Full"), versionKeyName, versions);
                }
            }

            return versions;
        }

        /// <summary>
        /// Gets .NET version number
        /// </summary>
        private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, Collection<System.Version> versions)
        {
            // Only keys whose Install value reads "1" count. The Version value is preferred;
            // without it, the key name is used with any leading 'v' removed, so "v3.5" gives 3.5.
            // A name that System.Version cannot parse, such as "4", throws to the caller.
            if (parentKey != null && Convert.ToString(parentKey.GetValue("Install")) == "1")
            {
                string name = Convert.ToString(parentKey.GetValue("Version"));

                if (string.IsNullOrEmpty(name))
                {
                    if (subVersionName.StartsWith("v"))
                    {
                        name = subVersionName.Substring(1);
                    }
                    else
                    {
                        name = subVersionName;
                    }
                }

                Version version = new System.Version(name);

                // Version equality compares the numbers, so 4.0.30319 found under both Client and
                // Full is added once.
                if (!versions.Contains(version))
                {
                    versions.Add(version);
                }
            }
        }

        /// <summary>
        /// Checks whether or not this device is a test device
        /// </summary>
        private static bool IsTestDevice()
        {
            // Finding the registry key for the root certificate with this thumbprint, with a Blob
            // value, marks a test device. Otherwise the genuine state for the given application id
            // decides: any state other than IS_GENUINE counts as a test device.
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SystemCertificates\ROOT\Certificates\2BD63D28D7BCD0E251195AEB519243C13142EBC3", false);
                // If the key is missing, key is null and this line throws. The catch then moves on
                // to the genuine-state check.
                object value = key.GetValue("Blob");
                if (value != null)
                {
                    return true;
                }
            }
            catch
            {
                //ignore
            }

            try
            {
                Guid appId = Guid.Parse("55c92734-d682-4d71-983e-d6ec3f16059f");
                // state starts as IS_GENUINE, so a call that writes nothing back leads to false.
                _SL_GENUINE_STATE state = _SL_GENUINE_STATE.SL_GEN_STATE_IS_GENUINE;
                SLIsGenuineLocal(ref appId, ref state, IntPtr.Zero);
                if (state == _SL_GENUINE_STATE.SL_GEN_STATE_IS_GENUINE)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // noop
            }

            // Reached only when the genuine-state check throws, for example when Slwga.dll cannot
            // be loaded.
            return false;
        }

        /// <summary>
        /// Detects whether the device is an Cyberel by querying system product metadata for "Cyberel" value.
        /// </summary>
        /// <returns>true/false</returns>
        public static bool IsCyberel()
        {
            // Each product row's Vendor is upper-cased and compared with "CYBEREL" as a whole, so
            // "Cyberel Inc." does not match. There is no catch, so a null Vendor or a WMI failure
            // throws to the caller.
            bool isCyberel = false;
            var cyberelCheckString = "CYBEREL";
            string wmiScopePath = "root\\CIMV2";
            string query = "Select * from Win32_ComputerSystemProduct";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScopePath, query))
            {
                foreach (var caption in searcher.Get())
                {
                    var vendor = caption["Vendor"].ToString().ToUpperInvariant();

                    if (vendor == cyberelCheckString)
                    {
                        isCyberel = true;
                    }
                }
            }

            return isCyberel;
        }

        /// <summary>
        /// Writes IsServiceInstalled, plus IsServiceDisabled for an installed service, as "true" or
        /// "false". IsServiceStopped is written only when the service is installed and not
        /// disabled. A stopped service gets a pipe connection and up to 20 seconds to start before
        /// its state is recorded.
        /// </summary>
        private static void VerifyWindowsService()
        {
            string pipeName = "8801C71E-EBFC-49DF-B3F8-5A045E963D4F";

            bool serviceExist = false;
            WindowsServiceMonitor monitor = null;

            try
            {
                // Any failure while creating the monitor counts as not installed.
                monitor = new WindowsServiceMonitor(Constants.LocalSettings.AppName);
                serviceExist = monitor.ServiceExists;
            }
            catch (Exception)
            {
                serviceExist = false;
            }


            if (serviceExist)
            {
                WriteToLocalSettings(Constants.LocalSettings.IsServiceInstalled, "true");

                if (monitor.IsDisabled)
                {
                    WriteToLocalSettings(Constants.LocalSettings.IsServiceDisabled, "true");
                }
                else
                {
                    WriteToLocalSettings(Constants.LocalSettings.IsServiceDisabled, "false");

                    if (monitor.IsStopped)
                    {
                        try
                        {
                            // The connection attempt is the only signal sent; no data is written.
                            // Connect(1) waits at most one millisecond, and a timeout is absorbed.
                            using (var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                            {
                                pipeClient.Connect(1);
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }

                        try
                        {
                            // Each round creates a new monitor and sleeps one second. The loop
                            // ends as soon as a monitor reports the service not stopped, or after
                            // 20 rounds.
                            for (int i = 0; monitor.IsStopped && i < 20; i++)
                            {
                                monitor = new WindowsServiceMonitor(Constants.LocalSettings.AppName);

                                System.Threading.Thread.Sleep(1000);
                            }

                            if (monitor.IsStopped)
                            {
                                WriteToLocalSettings(Constants.LocalSettings.IsServiceStopped, "true");
                            }
                            else
                            {
                                WriteToLocalSettings(Constants.LocalSettings.IsServiceStopped, "false");
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }
                    }
                    else
                    {
                        WriteToLocalSettings(Constants.LocalSettings.IsServiceStopped, "false");
                    }
                }
            }
            else
            {
                WriteToLocalSettings(Constants.LocalSettings.IsServiceInstalled, "false");
            }
        }

        private static void InstallWindowsService()
        {
            // Results in WinSvcInstall: -2 if the download left no file, -3 if the signature check
            // failed (the file is deleted), -1 for any exception, and otherwise msiexec's exit
            // code.
            var msiInstallerPath = "";
            try
            {
                string tempDir = Path.GetTempPath();
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                string url = Path.Combine(ConfigurationManager.AppSettings["InstallerEndPoint"] + version + "/Torritix.D3.Installer." + version + ".msi"); // D3 Service WiX Installer
                // The fixed name in the temp folder means each run's download replaces the
                // previous file.
                msiInstallerPath = Path.Combine(tempDir, "D3_installer.msi");
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, msiInstallerPath);
                }

                if (!File.Exists(msiInstallerPath))
                {
                    WriteToLocalSettings("WinSvcInstall", "-2");
                    return;
                }

                // Kept open, others only reading, from the signature check until msiexec has ended,
                // so no one can replace or change the checked file in between.
                using var installer = File.Open(msiInstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The read handle shares only reading, so it is closed before the delete;
                // otherwise File.Delete would fail on the open file.
                if (!CertChecker.IsSignedByTorritix(msiInstallerPath))
                {
                    WriteToLocalSettings("WinSvcInstall", "-3");
                    installer.Dispose();
                    if (File.Exists(msiInstallerPath)) File.Delete(msiInstallerPath);
                    return;
                }

                using (Process process = new Process())
                {
                    // WaitForExit blocks until msiexec ends, which keeps the read handle open for
                    // the whole install.
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        UseShellExecute = true,
                        WorkingDirectory = tempDir,
                        Arguments = "/i \"" + msiInstallerPath + "\""
                    };
                    process.Start();
                    process.WaitForExit();

                    WriteToLocalSettings("WinSvcInstall", process.ExitCode.ToString());
                }

                // Closed explicitly so the delete below can succeed. The using declaration's later
                // Dispose has no further effect.
                installer.Dispose();
                File.Delete(msiInstallerPath);
            }
            catch (Exception)
            {
                // By the time the catch runs, the using declaration has closed the handle, so the
                // file can be deleted.
                if (File.Exists(msiInstallerPath))
                    File.Delete(msiInstallerPath);

                WriteToLocalSettings("WinSvcInstall", "-1");
            }
        }

        /// <summary>
        /// Writes value to LocalSettings
        /// </summary>
        private static void WriteToLocalSettings(string key, string value)
        {
            // Updates an existing key or adds a new one. Values are always strings, and "" is used
            // to clear a request flag.
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey(key))
            {
                ApplicationData.Current.LocalSettings.Values[key] = value;
            }
            else
            {
                ApplicationData.Current.LocalSettings.Values.Add(key, value);
            }
        }
    }
}
