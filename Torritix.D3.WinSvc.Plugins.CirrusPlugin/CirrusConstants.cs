/*
 * Fixed values for the plugin: configuration key names, custom HTTP header names, a binding buffer
 * limit, and the base addresses of the live and the test services.
 */
namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public static class CirrusConstants
    {
        public static class ConfigKey
        {
            public static readonly string Debug_UseTestServerServices = "Debug_UseTestServerServices";
            public static readonly string Debug_DesiredAPIReturn = "Debug_DesiredAPIReturn";
        }

        public static class HttpHeader
        {
            public const string ServiceTagPlus = "X-Torritix-STP";
            public const string ClientVersion = "X-Torritix-CirrusClientVersion";
        }

        /// <summary>
        /// Computed once when the type loads: 80 × 65536 = 5,242,880.
        /// </summary>
        public static readonly int BindingMaxBufferSize = 80 * 65536;

        public const string TorritixServicesBaseUrl = "https://services.example/";
        public const string TorritixServicesBaseUrlSit = "https://services-test.example/SIT1/";
    }
}
