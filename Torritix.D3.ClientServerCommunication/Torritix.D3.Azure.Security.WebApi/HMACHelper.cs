using Torritix.D3.Azure.Entities;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Torritix.D3.Azure.Security.WebApi
{
    /// <summary>
    /// Class HMACHelper.
    /// </summary>
    public class HMACHelper
    {
        /// <summary>
        /// The characters used to build random strings.
        /// </summary>
        private const string STR_ForGeneNERATION = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!@#$*/()-+";

        /// <summary>
        /// This method generates HMAC signature 
        /// </summary>
        /// <param name="secretKey">Secret Key</param>
        /// <param name="nameValueCollection">name value collection</param>
        /// <returns>base 64 string</returns>
        public static string GenerateHmac(string secretKey, NameValueCollection nameValueCollection)
        {
            StringBuilder valueBuilder = new StringBuilder();
            // Order all of the query parameter names in the x-rqhmac and add the name=value to a string builder
            // Build the hash string that we use for the HMAC
            foreach (string name in nameValueCollection.AllKeys.OrderBy(k => k))
            {
                // Skip hmac, its the actual HMAC signature
                if (name.ToLower() != "hmac")
                    valueBuilder.AppendFormat("{0}={1}|", name, nameValueCollection[name]);
            }
            string hash = valueBuilder.ToString().TrimEnd('|');
            return ComputeHash(secretKey, hash);
        }

        /// <summary>
        /// Computes the hash.
        /// </summary>
        /// <param name="secretKey">The secret key.</param>
        /// <param name="hash">The hash.</param>
        /// <returns>System.String.</returns>
        public static string ComputeHash(string secretKey, string hash)
        {
            byte[] InputKey = Encoding.UTF8.GetBytes(secretKey.ToUpper());
            byte[] buffer = Encoding.UTF8.GetBytes(hash);
            // Define secret key and init a SHA512 HMAC object
            string results = string.Empty;
            using (HMACSHA512 hmacsha512 = new HMACSHA512(InputKey))
            {
                // Compute the hash
                results = Convert.ToBase64String(hmacsha512.ComputeHash(buffer));
            }

            return results;
        }

        /// <summary>
        /// This method is used to check if HMAC is valid
        /// </summary>
        /// <param name="securityRequest">security request</param>
        /// <param name="hmacInput">hmac string</param>
        /// <param name="secretKey">Secret key</param>
        /// <returns>True if it matches other wise false</returns>
        public static bool MessageHmacMatch(SecurityRequest securityRequest, string hmacInput, string secretKey)
        {
            // Looks at every character whatever the first difference, so its time does not tell
            // how much matches.
            string hmac = GenerateHmac(secretKey, securityRequest.ToNameValueCollection());
            return hmacInput != null && hmac.Length == hmacInput.Length && hmac.Zip(hmacInput, (a, b) => a ^ b).Aggregate(0, (diff, x) => diff | x) == 0;
        }

        public static string MakeRandomString()
        {
            SecureRandom random = null;

            try
            {
                random = new SecureRandom();
                StringBuilder builder = new StringBuilder();

                for (int index = 0; index < 24; index++)
                {
                    int nextCharacter = random.Next(0, STR_ForGeneNERATION.Length);
                    builder.Append(STR_ForGeneNERATION[nextCharacter]);
                }

                return builder.ToString();
            }
            finally
            {
                random.Dispose();
            }
        }
    }
}
