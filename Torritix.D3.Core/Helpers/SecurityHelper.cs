/*
 * Decrypts a Base64 string that was RSA-encrypted in fixed-size blocks, using the key pair loaded
 * from Constants.XMLStringKey, and joins each block's UTF-16 text. Any failure is logged through
 * the optional log and becomes a null result, so callers must check for null.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Torritix.Client.Framework.Common;

namespace Torritix.D3.Core.Helpers
{
    public static class SecurityHelper
    {
        public static string RSADecrypt(string stringToDecrypt, ILog log)
        {
            try
            {
                var cipherBytes = Convert.FromBase64String(stringToDecrypt.Trim('\0'));

                using (var provider = new RSACryptoServiceProvider())
                {
                    provider.FromXmlString(Constants.XMLStringKey);
                    // Each RSA ciphertext block is exactly the key size in bytes: a 2048-bit key
                    // gives 256-byte blocks, so 512 input bytes are decrypted as two blocks.
                    int blockSize = provider.KeySize / 8;
                    if (cipherBytes.Length % blockSize != 0)
                        throw new CryptographicException("Encrypted data length is not a multiple of the block size.");

                    string originalData = string.Empty;
                    for (int offset = 0; offset < cipherBytes.Length; offset += blockSize)
                    {
                        var block = new byte[blockSize];
                        Buffer.BlockCopy(cipherBytes, offset, block, 0, blockSize);
                        // The true argument selects OAEP padding, which has to match how the data
                        // was encrypted.
                        var decryptedBlock = provider.Decrypt(block, true);
                        originalData += Encoding.Unicode.GetString(decryptedBlock);
                    }

                    return originalData;
                }
            }
            catch (FormatException ex)
            {
                log?.Error(ex, "SecurityHelper - RSADecrypt - ErrCode: DCY-100 : Error decoding Base64 string: " + ex.Message);
                return null;
            }
            catch (CryptographicException ex)
            {
                log?.Error(ex, "SecurityHelper - RSADecrypt - ErrCode: DCY-100 : Decryption failed: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                // A null input fails at Trim and also ends here with a null result.
                log?.Error(ex, "SecurityHelper - RSADecrypt - ErrCode: DCY-100 : An error occurred during decryption: " + ex.Message);
                return null;
            }
        }
    }
}
