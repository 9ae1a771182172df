/*
 * Holds the LocalSettings key names shared by the Win32 bridge and its UWP host, plus the
 * manufacturer name and the name of the Windows service.
 */
using System;
using Windows.Storage;
using Torritix.D3.Core.Helpers;

namespace Torritix.D3.UWP.Win32Bridge
{
    public class Constants
    {
        #region LocalSettings
        /// <summary>
        /// Each string is the key exactly as stored, so renaming one means values written under the
        /// old key are no longer found. The stored key for OsSku is "OsSKU".
        /// </summary>
        public static class LocalSettings
        {
            /// <summary>
            /// This is a const, so callers compile the literal in, unlike the static readonly keys
            /// below.
            /// </summary>
            public const string ManufacturerName = "Torritix";
            public static readonly string ProcessingDeviceInfo = "ProcessingDeviceInfo";
            public static readonly string ServiceTag = "ServiceTag";
            public static readonly string PlatformName = "PlatformName";
            public static readonly string PlatformId = "PlatformId";
            public static readonly string DisplaySize = "DisplaySize";
            public static readonly string DPI = "DPI";
            public static readonly string LanguageCultureName = "LanguageCultureName";
            public static readonly string OCD = "OCD";
            public static readonly string OsVersion = "OsVersion";
            public static readonly string OsTypeId = "OsTypeId";
            public static readonly string OsSku = "OsSKU";
            public static readonly string BIOSId = "BIOSId";
            public static readonly string BrowserName = "BrowserName";
            public static readonly string BrowserVersion = "BrowserVersion";
            public static readonly string GigsFreeSpace = "GigsFreeSpace";
            public static readonly string Memory = "Memory";
            public static readonly string BiosRevision = "BiosRevision";
            public static readonly string CpuName = "CpuName";
            public static readonly string GeoId = "GeoId";
            public static readonly string DotNetVersion = "DotNetVersion";
            public static readonly string IsTestDevice = "IsTestDevice";
            public static readonly string IsServiceInstalled = "IsServiceInstalled";
            public static readonly string IsServiceDisabled = "IsServiceDisabled";
            public static readonly string IsServiceStopped = "IsServiceStopped";
            /// <summary>
            /// Set once, when the class is first used, from the result of CyberelHelper.IsCyberel.
            /// VerifyWindowsService looks up the Windows service by this text, so it must match the
            /// installed service's name.
            /// </summary>
            public static string AppName = CyberelHelper.IsCyberel() ? "Cyberel Digital Delivery Services" : "Torritix Digital Delivery Services";
        }
        #endregion
    }
}
