using System;
using System.IO;
using System.Security.Cryptography;
using Torritix.D3.Core;

namespace Torritix.D3.WinSvc.Security
{
    public static class FileChecker
    {
        /// <summary>
        /// Whether the file's hash is the expected one, written in hex (any case); false when the
        /// file cannot be read, no hash is given or the hash type is not known.
        /// </summary>
        public static bool MatchesExpectedHash(string filePath, string expectedHash, HashType hashType)
        {
            if (hashType != HashType.SHA256 || string.IsNullOrWhiteSpace(expectedHash))
            {
                return false;
            }

            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(actual, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
