/*
 * Base addresses of the guidance service for each environment, each ending in a slash because
 * request paths are appended directly. GetConnectionString picks one (SWABaseUrl unless the
 * setting that ConfigKey names selects another), and ConfigKey holds a configuration key name.
 */
using System.Diagnostics.CodeAnalysis;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin
{
    [ExcludeFromCodeCoverage]
    static class GuidanceConstants
    {   
        public const string SWABaseUrl = @"https://client.service.assistant.example/softwareassistant/api/v1/";
        public const string SWABaseUrlTest = @"https://client.service.test.assistant.example/softwareassistant/api/v1/";
        public const string SWABaseUrlDev = @"https://client.service.dev.assistant.example/softwareassistant/api/v1/";
        public const string SWABaseUrlLocalMock = @"http://127.0.0.1:4010/softwareassistant/api/v1/";

        public static class ConfigKey
        {
            public static readonly string Debug_UseSWAServerEnv = "Debug_UseSWAServerEnv";
        }
    }
}
