// Stand-in for the Event Hub's shared-access-signature tokens: made and checked by the back-end stand-in's areas.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BackendServer
{
    public static class SasToken
    {
        private const string Prefix = "SharedAccessSignature ";

        /// <summary>A token for the resource (a publisher's URL), valid until expires.</summary>
        public static string Create(string resource, string key, string keyName, DateTime expires)
        {
            var expiry = ((long)(expires - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            return Prefix + "sr=" + WebUtility.UrlEncode(resource) +
                   "&sig=" + WebUtility.UrlEncode(Signature(resource, key, expiry)) +
                   "&se=" + expiry + "&skn=" + keyName;
        }

        /// <summary>True when the token is one Create made for this resource and has not expired.</summary>
        public static bool Check(string token, string resource, string key)
        {
            if (token == null || !token.StartsWith(Prefix))
            {
                return false;
            }

            var parts = token.Substring(Prefix.Length).Split('&')
                .Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
            return parts.TryGetValue("se", out var expiry) && parts.TryGetValue("sig", out var sig) &&
                   long.TryParse(expiry, out var seconds) &&
                   DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow &&
                   sig == Signature(resource, key, expiry);
        }

        private static string Signature(string resource, string key, string expiry)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            }
        }
    }
}
