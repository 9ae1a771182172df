/*
 * Reads the API key and HMAC signature from incoming request headers, returning an empty string
 * when a header is absent or the headers are null. Only the first value of each header is used.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public static class PlaHttpHelper
    {
        public const string AuthorizationHeaderName = "PlatinumAuthorizationKey";
        public const string HmacHeaderName = "PlatinumHmac";

        public static String HeaderApiKey(HttpRequestHeaders headers)
        {
            var apiKeyResult = String.Empty;

            if (headers != null && headers.Contains(PlaHttpHelper.AuthorizationHeaderName))
            {
                apiKeyResult = (from m in headers where string.Equals(m.Key, PlaHttpHelper.AuthorizationHeaderName, StringComparison.OrdinalIgnoreCase) select m.Value).FirstOrDefault().FirstOrDefault();
            }

            return apiKeyResult;
        }

        public static String HeaderHmac(HttpRequestHeaders headers)
        {
            var hmacResult = String.Empty;

            // The HMAC is returned only when the authorization key header is also present; a
            // request carrying only the HMAC header gives an empty string.
            if (headers != null && headers.Contains(AuthorizationHeaderName) && headers.Contains(HmacHeaderName))
            {
                hmacResult = (from m in headers where string.Equals(m.Key, HmacHeaderName, StringComparison.OrdinalIgnoreCase) select m.Value).FirstOrDefault().FirstOrDefault();
            }

            return hmacResult;
        }
    }
}
