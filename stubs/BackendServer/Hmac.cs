// Stand-in for the back end's request signature check: the HMAC the client signs with (ClientServerCommunication's HMACHelper.GenerateHmac), computed here on the server side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BackendServer
{
    public static class Hmac
    {
        /// <summary>
        /// The fields sorted by name, "hmac" left out, joined as "name=value|...", signed with
        /// HMAC-SHA512 keyed with the upper-cased secret, in base64.
        /// </summary>
        public static string Generate(string secretKey, IEnumerable<KeyValuePair<string, string>> fields)
        {
            var text = string.Concat(fields
                .Where(f => !string.Equals(f.Key, "hmac", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Key, StringComparer.InvariantCulture)
                .Select(f => $"{f.Key}={f.Value}|")).TrimEnd('|');
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(secretKey.ToUpperInvariant())))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static bool Matches(string received, string secretKey, IEnumerable<KeyValuePair<string, string>> fields) =>
            !string.IsNullOrEmpty(received) && received == Generate(secretKey, fields);

        public static KeyValuePair<string, string> Field(string name, string value) => new KeyValuePair<string, string>(name, value);
    }
}
