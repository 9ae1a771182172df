/*
 * Reports internet connectivity and proxy settings for the machine. Connectivity comes from
 * WinINet's InternetGetConnectedState, and the flag word it returns is also decoded into a
 * readable summary. Proxy details come either from the system web proxy or from the Internet
 * Settings registry key under HKEY_USERS. That key is found through the owner SID of a running
 * explorer.exe, located with a WMI process query. The proxy text is reshaped into space-separated
 * scheme=url lists or a single Uri, and failures are turned into empty, null or false results
 * instead of being thrown.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.IO;
using Torritix.D3.Core.Logging;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using Torritix.D3.Core.Extensions;

namespace Torritix.D3.Core.Helpers
{
    public class NetworkHelper
    {
        #region Private Fields

        /// <summary>
        /// One logger instance is shared by all the static methods below.
        /// </summary>
        private static readonly IWin32Logging _logger = new Win32Logging();

        /// <summary>
        /// These bit masks are tested against the flag word that InternetGetConnectedState writes,
        /// and several of them may be set at once.
        /// </summary>
        private const int InternetConnectionConfigured = 0x40;
        private const int InternetConnectionLan = 0x02;
        private const int InternetConnectionModem = 0x01;
        private const int InternetConnectionOffline = 0x20;
        private const int InternetConnectionProxy = 0x04;
        private const int InternetRasInstalled = 0x10;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// description receives the flag word decoded by GetInternetStateDescription, and every
        /// caller here passes 0 for reservedValue.
        /// </summary>
        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(out int description, int reservedValue);

        public static bool IsConnectedToTheInternet()
        {
            // Only the API's boolean result is used; the flag word is discarded.
            var connected = InternetGetConnectedState(out _, 0);
            if (connected)
                return true;
            return false;
        }

        public static string GetInternetStateDescription()
        {
            // The flag word is decoded even when the call reports no connection, so the summary
            // covers both outcomes.
            var connected = InternetGetConnectedState(out var description, 0);

            var isConfigured = (description & InternetConnectionConfigured) != 0;
            var isOffLine = (description & InternetConnectionOffline) != 0;
            var isModemConnected = (description & InternetConnectionModem) != 0;
            var isLanConnected = (description & InternetConnectionLan) != 0;
            var isProxied = (description & InternetConnectionProxy) != 0;
            var isRasInstalled = (description & InternetRasInstalled) != 0;
            // Concatenating onto a null string yields just the appended text, so the first segment
            // needs no special case.
            string result = null;

            // Example: a true result with flags 0x42 (0x40 configured plus 0x02 LAN) yields
            // "Connected; Configured; Not Offline; Modem not Connected; LAN Connected; No Proxy;
            // No RAS.".
            if (connected)
            {
                result = result + "Connected; ";
            }
            else
            {
                result = result + "Not Connected; ";
            }

            if (isConfigured)
            {
                result = result + "Configured; ";
            }
            else
            {
                result = result + "Not Configured; ";
            }

            if (isOffLine)
            {
                result = result + "Offline; ";
            }
            else
            {
                result = result + "Not Offline; ";
            }

            if (isModemConnected)
            {
                result = result + "Modem Connected; ";
            }
            else
            {
                result = result + "Modem not Connected; ";
            }

            if (isLanConnected)
            {
                result = result + "LAN Connected; ";
            }
            else
            {
                result = result + "LAN not Connected; ";
            }

            if (isProxied)
            {
                result = result + "Proxied; ";
            }
            else
            {
                result = result + "No Proxy; ";
            }

            if (isRasInstalled)
            {
                result = result + "RAS.";
            }
            else
            {
                result = result + "No RAS.";
            }

            return result;
        }

        //
        // Summary:
        //     If the request would be routed through a proxy according to the .NET, this
        //     method will return the proxy as formatted address for the given ping URL.
        //     This is not guaranteed to be an accurate proxy address, since the client
        //     might override the local ip config and use a proxy without .net knownledge.
        //     Because the Uri constructor CAN call DNS, this call can also fail with an exception
        //
        // Returns:
        //     A System.Uri to the proxy server address
        public static Uri GetSystemProxy(string pingUrl = "http://updater.example/noauth/pingURL")
        {
            // A null result means either that the target bypasses the system proxy or that an
            // exception (logged as PXY-200) stopped the lookup.
            try
            {
                var targetUri = new Uri(pingUrl);
                var webProxy = WebRequest.GetSystemWebProxy();

                // Only a target that is not bypassed yields a proxy Uri; a bypassed target falls
                // through to the null return.
                if (!webProxy.IsBypassed(targetUri))
                {
                    return webProxy.GetProxy(targetUri);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ProxyError,
                    ErrCode = "PXY-200",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception getting getSystemProxy:",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }

            return null;
        }

        /// <summary>
        /// Reads ProxyEnable from the Internet Settings key of explorer's owner, and only the exact
        /// value 1 counts as enabled. A missing SID, a missing key or any exception gives false.
        /// </summary>
        public static bool IsProxyEnabled()
        {
            try
            {
                var sid = getUserSID();
                // An empty SID means no explorer.exe process was matched, so there is no user hive
                // path to build.
                if (sid != "")
                {
                    var registryPath = sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    // HKEY_USERS is keyed by SID, so this opens that user's settings even when the
                    // current process runs under another account.
                    var registryKey = Registry.Users.OpenSubKey(registryPath);

                    if (registryKey != null)
                    {
                        // The default 0 covers a missing value, and a DWORD unboxes to int. A
                        // value of another type throws, which is logged and returns false.
                        var val = (int)registryKey.GetValue("ProxyEnable", 0);

                        registryKey.Close();

                        if (val == 1)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ProxyError,
                    ErrCode = "PXY-201",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception getting getSystemProxy:",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }
            return false;
        }


        public static string GetBitsFormatedProxyServer()
        {
            var ret = "";
            try
            {
                var proxyServer = GetProxyServer();
                if (proxyServer != "")
                {
                    var strProxies = proxyServer.Split(';');
                    foreach (var strProxy in strProxies)
                    {
                        if (strProxy.ToLower(CultureInfo.InvariantCulture).IndexOf("http=") > -1)
                        {
                            if (ret != "")
                            {
                                ret += " ";
                            }
                            // "http=" does not occur inside "https=", so an https entry never
                            // takes this branch.
                            ret += strProxy.Replace("http=", "http=http://");
                        }
                        if (strProxy.ToLower(CultureInfo.InvariantCulture).IndexOf("https=") > -1)
                        {
                            if (ret != "")
                            {
                                ret += " ";
                            }
                            ret += strProxy.Replace("https=", "https=https://");
                        }
                    }
                    if (ret == "")
                    {
                        ret = "http=http://" + strProxies[0] + " https=https://" + strProxies[0];
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Returns the ProxyOverride list with semicolons turned into spaces, for example
        /// "*.local;&lt;local&gt;" becomes "*.local &lt;local&gt;". A missing value gives an empty
        /// string, while a missing SID, a missing key or a logged exception gives null.
        /// </summary>
        public static string GetBitsFormatedProxyBypass()
        {
            try
            {
                var sid = getUserSID();
                if (sid != "")
                {
                    var registryPath = sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                    var registryKey = Registry.Users.OpenSubKey(registryPath);

                    if (registryKey != null)
                    {
                        var val = (string)registryKey.GetValue("ProxyOverride", "");
                        registryKey.Close();
                        return val.Replace(";", " ");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ProxyError,
                    ErrCode = "PXY-202",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception getting getSystemProxy:",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }
            return null;
        }

        public static Uri GetProxyHTTPAddress()
        {
            try
            {
                var proxyServer = GetProxyServer();
                if (proxyServer != "")
                {
                    var strProxies = proxyServer.Split(';');
                    foreach (var strProxy in strProxies)
                    {
                        if (strProxy.ToLower().IndexOf("http=") > -1)
                        {
                            return new Uri(strProxy.Replace("http=", "http://"));
                        }
                    }

                    return new Uri("http://" + strProxies[0]);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ProxyError,
                    ErrCode = "PXY-203",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception getting getSystemProxy:",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }

            return null;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reads the raw ProxyServer string from the same per-user key. A missing SID, key or
        /// value, or a logged exception, leaves the result empty, and both callers test for that
        /// empty result.
        /// </summary>
        private static string GetProxyServer()
        {
            var proxyServerList = "";
            try
            {
                var sid = getUserSID();
                if (sid != "")
                {
                    var registryPath = sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    var registryKey = Registry.Users.OpenSubKey(registryPath);

                    if (registryKey != null)
                    {
                        proxyServerList = (string)registryKey.GetValue("ProxyServer", "");
                        registryKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ProxyError,
                    ErrCode = "PXY-204",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception getting getSystemProxy:",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }

            return proxyServerList;
        }

        /// <summary>
        /// Queries WMI for every process and, for each one whose executable file name is
        /// explorer.exe, asks the Win32_Process GetOwnerSid method for its owner SID. The loop does
        /// not stop at a match, so with several matches the last one wins, and an empty string
        /// means none matched. Each registry-reading method above runs this query again.
        /// </summary>
        private static string getUserSID()
        {
            var sid = "";

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
            using (var processes = searcher.Get())
            foreach (ManagementObject obj in processes)
            using (obj)
            {
                // Entries that have no ExecutablePath are skipped before the file-name test.
                if (obj["ExecutablePath"] != null)
                {
                    if (Path.GetFileName(obj["ExecutablePath"].ToString()).ToLower() == "explorer.exe")
                    {
                        // WMI writes the SID string, the method's output, back into the first slot
                        // of this argument array.
                        string[] argList = new string[2];
                        obj.InvokeMethod("GetOwnerSid", argList);
                        sid = argList[0];
                    }
                }
            }

            return sid;
        }

        #endregion Private Methods
    }
}
