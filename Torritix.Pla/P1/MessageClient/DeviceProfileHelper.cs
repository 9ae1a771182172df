/*
 * Returns the device profile through the message client's singleton, which hands the call to its
 * SDKPlatformClient. The interop declarations, structs and enums here match those in
 * WindowsDeviceProfile.
 */
#pragma warning disable 1591
using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Torritix.Pla.SDKPlatformWrapper.Entites;

namespace Torritix.Pla.P1.MessageClient
{
    class DeviceProfileHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true)]
        private static extern int GetUserGeoID(int geoId);

        private const int GEOCLASS_NATION = 16;

        private const int MaxRetryCount = 3;

        /// <summary>
        /// Eight 16-bit fields laid out in sequence, 16 bytes in all, in the field order of the
        /// Win32 SYSTEMTIME structure.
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

        [Flags]
        private enum KeyAccess : uint
        {
            KeyRead = 131097,
            KeyWrite = 131078,
            KeyWow6464Key = 256,
            KeyWow6432Key = 512
        }

        private enum RegistryView
        {
            Registry64,
            Registry32
        }

        [DllImport("Advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, uint ulOptions, KeyAccess samDesired, ref IntPtr phkResult);

        /// <summary>
        /// Each call goes through QueueMessageClient.GetInstance(), so the singleton must be able
        /// to supply its SDKPlatformClient. Query failures from the platform layer, such as
        /// DeviceProfileQueryException, reach the caller.
        /// </summary>
        public static DeviceProfile GetProfile()
        {
            return QueueMessageClient.GetInstance().SDKPlatformClient.GetDeviceProfile();
        }
    }
}
#pragma warning restore 1591
