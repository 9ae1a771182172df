/*
 * Builds and checks HMAC-SHA512 signatures over sorted name/value pairs, and generates random
 * 24-character strings. GenerateHmac turns the collection into a canonical string that ComputeHash
 * signs. MessageHmacMatch recomputes that signature for a SecurityRequest and compares it with a
 * received one.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Torritix.Pla.P1.Common.Dto;
using Torritix.D3.Azure.Security.WebApi;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common.Security
{
    [ComVisible(true)]
    public static class HmacHelper
    {
        /// <summary>
        /// Keys are sorted with the default string comparer, and any key named hmac in any letter
        /// case is left out so the signature never covers itself. Example: b=2 and a=1 give
        /// "a=1|b=2".
        /// </summary>
        public static string GenerateHmac(string secretKey, NameValueCollection nvc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in nvc.AllKeys.OrderBy(k => k))
            {
                //If it's a hmac skip it
                if (key.ToLower() == "hmac")
                    continue;
                sb.AppendFormat("{0}={1}|", key, nvc[key]);
            }

            // TrimEnd removes every trailing pipe, including any that end the last value.
            string stringToHash = sb.ToString().TrimEnd('|');
            return ComputeHash(secretKey, stringToHash);
        }

        /// <summary>
        /// The secret is upper-cased before encoding, so keys that differ only in letter case give
        /// the same signature; the 64-byte digest becomes an 88-character Base64 string.
        /// </summary>
        public static string ComputeHash(string secretKey, string stringToHash)
        {
            //Encode the shared secret and message into bytes
            byte[] secretKeyBytes = Encoding.UTF8.GetBytes(secretKey.ToUpper());
            byte[] stringBytes = Encoding.UTF8.GetBytes(stringToHash);

            //Use the HMAC-SHA512 algorithm to compute the keyed hash
            using (var hmac = new HMACSHA512(secretKeyBytes))
            {
                return Convert.ToBase64String(hmac.ComputeHash(stringBytes));
            }
        }

        public static bool MessageHmacMatch(SecurityRequest model, string hmacIn, string secretKey)
        {
            // A case-sensitive comparison that looks at every character whatever the first
            // difference, so its time does not tell how much matches; a null hmacIn returns false.
            string hmac = GenerateHmac(secretKey, model.ToNameValueCollection());
            return hmacIn != null && hmac.Length == hmacIn.Length && hmac.Zip(hmacIn, (a, b) => a ^ b).Aggregate(0, (diff, x) => diff | x) == 0;
        }

        public static string MakeRandomString()
        {
            SecureRandom rng = new SecureRandom();

            // 72 characters: digits, both alphabets and ten symbols.
            string allowedChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!@#$*/()-+";

            int passwordLength = 24;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < passwordLength; i++)
            {
                //Generate a random number between 0 and the length of the allowed character string
                var randomNumber = rng.Next(0, allowedChars.Length);
                //Use the random number as the index to get a random character from the allowed character string and append it to the result string
                sb.Append(allowedChars[randomNumber]);


            }

            return sb.ToString();


        }
    }
}
