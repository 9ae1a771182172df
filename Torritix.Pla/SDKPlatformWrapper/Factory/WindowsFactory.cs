/*
 * Windows platform provider that hands out a new WMI-based profile reader and a new DPAPI-based
 * data protector on each call.
 */
using Torritix.Pla.SDKPlatformWrapper.Product;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Factory
{
    [ComVisible(true)]
    public class WindowsFactory : ISDKPLatformProvider
    {
        /// <summary>
        /// A new reader is returned every time, and the reader holds no cached result between
        /// queries.
        /// </summary>
        public IDeviceProfileReader GetDeviceProfileReader()
        {
            return new WindowsDeviceProfile();
        }

        public IDataSecurityProvider GetDataSecurity()
        {
            return new WindowsDataSecurity();
        }
    }
}
