using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Torritix.D3.UWP.Win32Bridge
{
    /// <summary>
    /// The state of the D3 service as Mono runs it (mono-service keeps no service database):
    /// installed when Windows' record of the service, HKLM\SYSTEM\CurrentControlSet\Services\{name},
    /// is in the registry or the service runs; disabled when that record's Start is 4
    /// (SERVICE_DISABLED); stopped when no mono-service process runs the service's exe.
    /// </summary>
    public class WindowsServiceMonitor
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private const string ServiceExe = "Torritix.D3.WinSvc.exe";
        private const int ServiceDisabled = 4;
        private readonly string _serviceName;

        public WindowsServiceMonitor(string serviceName)
        {
            _serviceName = serviceName;
        }

        public bool ServiceExists
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + _serviceName))
                {
                    return key != null || IsRunning();
                }
            }
        }

        public bool IsDisabled
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + _serviceName))
                {
                    return key != null && Convert.ToInt32(key.GetValue("Start", 0)) == ServiceDisabled;
                }
            }
        }

        public bool IsStopped => !IsRunning();

        // A process whose command line runs mono-service.exe with the service's exe.
        private static bool IsRunning()
        {
            foreach (var process in Directory.GetDirectories("/proc"))
            {
                string[] args;
                try
                {
                    args = File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
                }
                catch (Exception)
                {
                    continue;
                }

                if (args.Any(a => string.Equals(Path.GetFileName(a), "mono-service.exe", StringComparison.OrdinalIgnoreCase))
                    && args.Any(a => string.Equals(Path.GetFileName(a), ServiceExe, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
