/*
 * Encrypts strings to bytes and decrypts them back using Windows DPAPI (ProtectedData) with no
 * extra entropy, in the scope the caller picks, LocalMachine by default. Empty input and any DPAPI
 * failure are raised as DataSecurityException.
 */
using System;
using System.Management;
using System.Text;
using Torritix.Pla.SDKPlatformWrapper.Exceptions;
using Torritix.Pla.SDKPlatformWrapper.Entites;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Product
{
    [ComVisible(true)]
    public class WindowsDataSecurity : IDataSecurityProvider
    {
        public byte[] ProtectData(string data, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine)
        {
            // An empty string is rejected as well as null, so "" cannot be round-tripped. This
            // throw sits outside the try, so it is not wrapped a second time.
            if(string.IsNullOrEmpty(data))
            {
                throw new DataSecurityException("Data for encryption is null or empty");
            }
            try
            {
                // The text is encoded as UTF-8 before protection, and UnprotectData decodes with
                // UTF-8 to match. With LocalMachine scope, any account on the same machine can
                // unprotect the result.
                return ProtectedData.Protect(
                    userData: Encoding.UTF8.GetBytes(data),
                    optionalEntropy: null,
                    scope: dataProtectionScope);
            }
            catch(Exception e)
            {
                throw new DataSecurityException("Error occurred while encrypting the data.", e);
            }
        }

        /// <summary>
        /// The bytes must come from ProtectData, or another DPAPI call, made with the same scope
        /// and no entropy, or Unprotect fails.
        /// </summary>
        public string UnprotectData(byte[] data, DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine)
        {
            if(data == null || data.Length == 0)
            {
                throw new DataSecurityException("Data for decryption is null or empty");
            }
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    encryptedData: data,
                    optionalEntropy: null,
                    scope: dataProtectionScope);
                // UTF-8 decoding mirrors the encoding used in ProtectData.
                var decryptedString = Encoding.UTF8.GetString(decryptedData);
                decryptedData = null;
                return decryptedString;
            }
            catch(Exception e)
            {
                // The original DPAPI exception, for example a CryptographicException, is kept as
                // the inner exception.
                throw new DataSecurityException("Error occurred while decrypting the data.", e);
            }
        }
    }
}
