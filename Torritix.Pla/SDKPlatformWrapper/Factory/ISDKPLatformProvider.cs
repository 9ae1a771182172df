/*
 * Supplies the device profile reader and the data security provider, and is also exposed to COM
 * clients.
 */
using Torritix.Pla.SDKPlatformWrapper.Product;

namespace Torritix.Pla.SDKPlatformWrapper.Factory
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface ISDKPLatformProvider
    {
        IDeviceProfileReader GetDeviceProfileReader();

        IDataSecurityProvider GetDataSecurity();
    }
}
