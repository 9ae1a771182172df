/*
 * Platform provider whose two accessors each throw NotImplementedException.
 */
using System;
using Torritix.Pla.SDKPlatformWrapper.Product;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Factory
{
    [ComVisible(true)]
    public class UbuntuFactory : ISDKPLatformProvider
    {
        public IDataSecurityProvider GetDataSecurity()
        {
            // Because SDKPlatformClient calls both accessors in its constructor, building a client
            // from this factory throws.
            throw new NotImplementedException();
        }

        public IDeviceProfileReader GetDeviceProfileReader()
        {
            throw new NotImplementedException();
        }
    }
}
