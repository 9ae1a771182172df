/*
 * Wraps an optional decryption callback and returns the input unchanged when no callback was
 * supplied.
 */
using System;

namespace Torritix.Pla.P1.MessageClient
{
    class DecryptionHelper
    {
        private Func<string, string> _decryptor;

        private DecryptionHelper()
        {
        }
        internal DecryptionHelper(Func<string, string> decryptionCallback)
        {
            _decryptor = decryptionCallback;
        }

        /// <summary>
        /// A null callback passed to the internal constructor gives this passthrough behaviour
        /// rather than failing.
        /// </summary>
        internal string Decrypt(string encryptedData)
        {
            if (_decryptor != null)
            {
                return _decryptor(encryptedData);
            }

            return encryptedData;
        }
    }
}
