using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using BackendServer;
using Microsoft.Win32;
using Torritix.D3.UWP.Win32Bridge;
using Xunit;

namespace Torritix.D3.Tests
{
    /// <summary>
    /// The UWP bridge run through its own Main, the client's part played by writing the
    /// LocalSettings stand-in file (LocalSettings.txt beside the program).
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// The assembly that defines Constants is run as the bridge exe, and its folder is the
        /// source of every copy.
        /// </summary>
        private static readonly string BridgeExe = typeof(Constants).Assembly.Location;
        private static readonly string BridgeFolder = Path.GetDirectoryName(BridgeExe);

        /// <summary>
        /// The bridge as it is installed: its exe, .exe.config, the assemblies it references, the
        /// native stand-in and wmi.xml, copied into a folder of its own, so that its
        /// LocalSettings.txt is the test's alone.
        /// </summary>
        private static string CopyBridge()
        {
            // The Guid in the name gives each call a folder of its own, so tests never share a
            // LocalSettings.txt or an edited wmi.xml.
            var folder = Path.Combine(Path.GetTempPath(), "BridgeTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Referenced assemblies are named by simple name plus .dll; the Where drops any file
            // missing from the bridge's folder, such as framework assemblies or an absent optional
            // file, so File.Copy only meets files that exist.
            foreach (var file in new[] { Path.GetFileName(BridgeExe), Path.GetFileName(BridgeExe) + ".config", "libtorritix_winstubs.so", "wmi.xml" }
                .Concat(typeof(Constants).Assembly.GetReferencedAssemblies().Select(a => a.Name + ".dll"))
                .Where(f => File.Exists(Path.Combine(BridgeFolder, f))))
            {
                File.Copy(Path.Combine(BridgeFolder, file), Path.Combine(folder, file));
            }
            return folder;
        }

        /// <summary>
        /// Writes the flags into the bridge's LocalSettings file, runs its exe in an application
        /// domain of its own (fresh statics, its own .exe.config), then reads the file back.
        /// </summary>
        private static Dictionary<string, string> RunBridge(string folder, params string[] flags)
        {
            var settingsFile = Path.Combine(folder, "LocalSettings.txt");
            var exe = Path.Combine(folder, Path.GetFileName(BridgeExe));
            // Each flag is written as flag=flag, replacing the whole file; the tests expect a
            // handled flag to come back with an empty value.
            File.WriteAllLines(settingsFile, flags.Select(f => f + "=" + f));
            // ApplicationBase makes the bridge's AppDomain.CurrentDomain.BaseDirectory the copied
            // folder, which is where the stubs look for LocalSettings.txt and their other files;
            // ConfigurationFile makes it read the copied .exe.config rather than the test host's.
            var domain = AppDomain.CreateDomain("Bridge", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = exe + ".config" });
            try
            {
                domain.ExecuteAssembly(exe, new string[0]);
            }
            finally
            {
                // Unloading in finally releases the domain and its assemblies even when Main
                // throws, before the settings file is read or the folder is deleted.
                AppDomain.Unload(domain);
            }
            // Lines are split at their first '=' only, so a value may itself contain '='; every
            // line must contain one and keys must be unique, or this throws.
            return File.ReadAllLines(settingsFile).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        /// <summary>
        /// Runs in the test's own domain, so WmiData reads the wmi.xml beside the test's
        /// System.Management assembly; it returns the first instance, and an empty result throws.
        /// </summary>
        private static ManagementBaseObject Wmi(string query) => new ManagementObjectSearcher(query).Get().Cast<ManagementBaseObject>().First();

        /// <summary>The first key of an HKLM path that does not exist yet (null when all do): what a test removes again.</summary>
        private static string FirstMissingKey(string path)
        {
            // Example: if HKLM has SOFTWARE\Microsoft\Windows\CurrentVersion but no OOBE key, the
            // prefixes are tried from SOFTWARE downwards and
            // SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE is returned; deleting that tree later
            // removes exactly what CreateSubKey adds.
            var parts = path.Split('\\');
            for (var i = 1; i <= parts.Length; i++)
            {
                var key = string.Join("\\", parts.Take(i));
                using (var existing = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (existing == null)
                    {
                        return key;
                    }
                }
            }
            return null;
        }

        [Fact]
        public void DeviceInfo_WritesTheDeviceFacts()
        {
            // The OOBE end time as Windows keeps it (a SYSTEMTIME), written for the test when this
            // machine's registry has none.
            const string oobeStats = @"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats";
            // Taken before CreateSubKey creates every missing key, so it records the registry as
            // the test found it.
            var created = FirstMissingKey(oobeStats);
            var written = false;
            byte[] endTimeStamp;
            using (var key = Registry.LocalMachine.CreateSubKey(oobeStats))
            {
                endTimeStamp = key.GetValue("EndTimeStamp") as byte[];
                if (endTimeStamp == null)
                {
                    // A SYSTEMTIME is eight 16-bit fields (year, month, day of week, day, hour,
                    // minute, second, milliseconds); BitConverter gives each field two bytes in
                    // the machine's byte order, 16 bytes in all.
                    endTimeStamp = new short[] { 2024, 3, 2, 12, 9, 30, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
                    key.SetValue("EndTimeStamp", endTimeStamp, RegistryValueKind.Binary);
                    written = true;
                }
            }

            var folder = CopyBridge();
            // Saved so that finally can put it back; restoring null removes the variable.
            var locale = Environment.GetEnvironmentVariable("LC_ALL");
            try
            {
                // A display language of another country than the location (the kernel32 stand-in's, 244).
                Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
                var settings = RunBridge(folder, "DeviceInfo");

                var product = Wmi("SELECT * FROM Win32_ComputerSystemProduct");
                var os = Wmi("SELECT * FROM Win32_OperatingSystem");
                Assert.Equal("", settings["DeviceInfo"]);
                Assert.Equal(product["IdentifyingNumber"], settings["ServiceTag"]);
                Assert.Equal(product["Name"], settings["PlatformName"]);
                Assert.Equal(os["Version"], settings["OsVersion"]);
                Assert.Equal(os["OperatingSystemSKU"].ToString(), settings["OsSKU"]);
                Assert.Equal("de-DE", settings["LanguageCultureName"]);
                Assert.Equal("244", settings["GeoId"]);
                // The expected OCD takes the year, month and day from byte offsets 0, 2 and 6,
                // skipping the day of week at offset 4, with no zero padding, so the stamp written
                // above gives 2024-3-12.
                Assert.Equal($"{BitConverter.ToInt16(endTimeStamp, 0)}-{BitConverter.ToInt16(endTimeStamp, 2)}-{BitConverter.ToInt16(endTimeStamp, 6)}", settings["OCD"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LC_ALL", locale);
                Directory.Delete(folder, true);
                // A key tree this test created is deleted whole; otherwise only a value this test
                // wrote is removed, and a stamp that was already there is left alone.
                if (created != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
                else if (written)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(oobeStats, true))
                    {
                        key.DeleteValue("EndTimeStamp");
                    }
                }
            }
        }

        [Fact]
        public void DeviceInfo_TakesTheTagFromTheBaseboardWhenNoOtherIsValid()
        {
            // A WMI description where product, BIOS and enclosure carry serials longer than a tag
            // and the baseboard the form "Torritix Inc./<tag>,<rev>/<number>".
            var folder = CopyBridge();
            try
            {
                var wmi = XDocument.Load(Path.Combine(folder, "wmi.xml"));
                // Sets the property of the first instance of a class in the copied wmi.xml; Single
                // throws if the class or the property is missing or repeated.
                void SetSerial(string wmiClass, string property, string value) => wmi.Root.Elements("class").Single(c => (string)c.Attribute("name") == wmiClass)
                    .Element("instance").Elements("property").Single(p => (string)p.Attribute("name") == property).Value = value;
                SetSerial("Win32_ComputerSystemProduct", "IdentifyingNumber", "CNWSC0012300A5");
                SetSerial("Win32_BIOS", "SerialNumber", "CNWSC0012300A5");
                SetSerial("Win32_SystemEnclosure", "SerialNumber", "CNWSC0012300A5");
                SetSerial("Win32_BaseBoard", "SerialNumber", "Torritix Inc./24A8VA1,A01/1512121335370");
                // Saved only in the copy, so the bridge's domain reads these serials while the
                // other tests keep the shipped file.
                wmi.Save(Path.Combine(folder, "wmi.xml"));

                var settings = RunBridge(folder, "DeviceInfo");

                // The expected tag is the text between the first slash and the comma of the
                // baseboard serial.
                Assert.Equal("24A8VA1", settings["ServiceTag"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WinSvc_ReportsTheServiceAsMonoRunsIt()
        {
            // The service's record where Windows keeps it (Start 4: disabled, 3: on demand), and a
            // process with mono-service's command line for the service's exe.
            var servicesKey = @"SYSTEM\CurrentControlSet\Services\" + Constants.LocalSettings.AppName;
            // Taken before the key is created; when the full key already exists, its Start value
            // (null if unset) is kept for the restore in finally.
            var created = FirstMissingKey(servicesKey);
            object start = null;
            if (created == null)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(servicesKey))
                {
                    start = key.GetValue("Start");
                }
            }
            Process service = null;
            var folder = CopyBridge();
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(servicesKey))
                {
                    key.SetValue("Start", 4, RegistryValueKind.DWord);
                }

                var settings = RunBridge(folder, "WinSvc");
                Assert.Equal("", settings["WinSvc"]);
                Assert.Equal("true", settings["IsServiceInstalled"]);
                Assert.Equal("true", settings["IsServiceDisabled"]);
                // With the service disabled, the bridge writes no stopped state at all.
                Assert.False(settings.ContainsKey("IsServiceStopped"));

                using (var key = Registry.LocalMachine.CreateSubKey(servicesKey))
                {
                    key.SetValue("Start", 3, RegistryValueKind.DWord);
                }
                // sh runs the script 'read line', which blocks on standard input; the two words
                // after the script become $0 and $1, so the process's command line shows
                // mono-service.exe running Torritix.D3.WinSvc.exe until stdin is closed.
                service = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"read line\" /usr/lib/mono/4.5/mono-service.exe Torritix.D3.WinSvc.exe") { UseShellExecute = false, RedirectStandardInput = true });

                settings = RunBridge(folder, "WinSvc");
                Assert.Equal("true", settings["IsServiceInstalled"]);
                Assert.Equal("false", settings["IsServiceDisabled"]);
                Assert.Equal("false", settings["IsServiceStopped"]);
            }
            finally
            {
                if (service != null)
                {
                    // Closing stdin ends the read, so WaitForExit returns and no process outlives
                    // the test.
                    service.StandardInput.Close();
                    service.WaitForExit();
                }
                Directory.Delete(folder, true);
                // A key tree this test created is removed whole; an existing key gets its former
                // Start back, or loses the value if it had none before.
                if (created != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
                else
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(servicesKey, true))
                    {
                        if (start == null)
                        {
                            key.DeleteValue("Start", false);
                        }
                        else
                        {
                            key.SetValue("Start", start, RegistryValueKind.DWord);
                        }
                    }
                }
            }
        }

        [Fact]
        public void WinSvcInstall_DownloadsTheInstallerAndRefusesAnUnsignedOne()
        {
            // An installer without an Authenticode signature (an MSI's compound-file header and
            // nothing signed) on the back-end stand-in.
            var version = typeof(Constants).Assembly.GetName().Version;
            var data = Path.Combine(Path.GetTempPath(), "BridgeTests" + Guid.NewGuid().ToString("N"));
            var installers = Path.Combine(data, "installers", version.ToString());
            Directory.CreateDirectory(installers);
            File.WriteAllBytes(Path.Combine(installers, $"Torritix.D3.Installer.{version}.msi"),
                new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.Concat(new byte[1016]).ToArray());

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var folder = CopyBridge();
            var log = new StringWriter();
            try
            {
                using (var server = new StandInServer(port, data, log))
                {
                    server.Start();
                    var configFile = Path.Combine(folder, Path.GetFileName(BridgeExe) + ".config");
                    var config = XDocument.Load(configFile);
                    config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "InstallerEndPoint")
                        .SetAttributeValue("value", $"http://127.0.0.1:{port}/non_du/D3/Installers/");
                    config.Save(configFile);

                    var settings = RunBridge(folder, "WinSvcInstall");

                    // The installer is downloaded (see the log check below), yet the flag comes
                    // back as -3 rather than empty.
                    Assert.Equal("-3", settings["WinSvcInstall"]);
                }

                // Checked after the server has been disposed, so all of its log lines are in the
                // writer.
                Assert.Contains($"/non_du/D3/Installers/{version}/Torritix.D3.Installer.{version}.msi: 1024 bytes", log.ToString());
                // The refused installer is not left in the temporary folder under the name
                // D3_installer.msi.
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "D3_installer.msi")));
            }
            finally
            {
                Directory.Delete(data, true);
                Directory.Delete(folder, true);
            }
        }
    }
}
