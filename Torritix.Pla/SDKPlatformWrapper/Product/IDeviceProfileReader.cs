/*
 * Declares a COM-visible contract that builds a DeviceProfile from an operating-system query,
 * taking no input from the caller.
 */
using Torritix.Pla.SDKPlatformWrapper.Entites;

namespace Torritix.Pla.SDKPlatformWrapper.Product
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IDeviceProfileReader
    {
        DeviceProfile QueryOSToGetProfile();
    }
}
