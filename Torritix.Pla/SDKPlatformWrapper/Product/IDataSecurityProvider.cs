/*
 * Declares a COM-visible contract that turns a string into protected bytes and back, with the
 * caller choosing the DataProtectionScope for each direction.
 */
using System;
using System.Security.Cryptography;

namespace Torritix.Pla.SDKPlatformWrapper.Product
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface  IDataSecurityProvider
    {
        byte[] ProtectData(String data, DataProtectionScope dataProtectionScope);
        String UnprotectData(byte[] encryptedData, DataProtectionScope dataProtectionScope);
    }
}
