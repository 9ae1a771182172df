/*
 * Gives callers one object for device profile queries and DPAPI protect/unprotect, backed by the
 * reader and protector a platform provider supplies. Both are obtained once in the constructor and
 * reused for every call.
 */
using Torritix.Pla.SDKPlatformWrapper.Entites;
using Torritix.Pla.SDKPlatformWrapper.Factory;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper
{
    [ComVisible(true)]
    public class SDKPlatformClient
    {
        private readonly Product.IDeviceProfileReader _deviceProfile;
        private readonly Product.IDataSecurityProvider _dataSecurity;

        /// <summary>
        /// Both accessors are called here, so a provider that throws from either one, such as
        /// UbuntuFactory, makes construction fail.
        /// </summary>
        public SDKPlatformClient(ISDKPLatformProvider sdkFactory)
        {
            _deviceProfile = sdkFactory.GetDeviceProfileReader();
            _dataSecurity = sdkFactory.GetDataSecurity();
        }

        public DeviceProfile GetDeviceProfile()
        {
            return _deviceProfile.QueryOSToGetProfile();
        }

        /// <summary>
        /// The default scope is LocalMachine, so UnprotectData needs the same scope to succeed.
        /// </summary>
        public byte[] ProtectData(string data, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine)
        {
            return _dataSecurity.ProtectData(data, dataProtectionScope);
        }

        public string UnprotectData(byte[] encryptedData, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine)
        {
            return _dataSecurity.UnprotectData(encryptedData, dataProtectionScope);
        }
    }
}
