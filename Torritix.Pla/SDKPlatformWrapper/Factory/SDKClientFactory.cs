using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Factory
{
    [ComVisible(true)]
    public static class SDKClientFactory
    {
        /// <summary>
        /// Creates a client for the devices operating system library
        /// </summary>
        /// <returns>Instance of SDKClientFactoryProvider for the given platform.</returns>
        public static ISDKPLatformProvider GetInstance()
        {
            // Always returns the Windows provider, whatever the platform.
            return new WindowsFactory();
        }
    }
}
