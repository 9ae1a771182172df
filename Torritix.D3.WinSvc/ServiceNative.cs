namespace Torritix.D3.WinSvc
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native service-configuration calls (advapi32).
    /// </summary>
    internal static class ServiceNative
    {
        /// <summary>Changes the optional configuration parameters of a service.</summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);
    }
}
