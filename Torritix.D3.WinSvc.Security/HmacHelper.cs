using System;
using System.Security.Cryptography;
using System.Text;
using Torritix.D3.Azure.Entities;
using Torritix.D3.Azure.Security.WebApi;

namespace Torritix.D3.WinSvc.Security
{
    /// <summary>
    /// The device's signature on a message-sync request (MessageSyncRequest.Hash, sent as D3Hmac to
    /// get-client-response). The shared secret is derived from the device id, so the server can
    /// derive it too; the hash is ClientServerCommunication's HMAC over ClientID and Entropy (the request's RandomString).
    /// </summary>
    public static class HmacHelper
    {
        public static string MakeRandomString()
        {
            return HMACHelper.MakeRandomString();
        }

        /// <summary>
        /// Hex SHA-256 of the device id ("D" format).
        /// </summary>
        public static string MakeSharedSecret(Guid deviceIdentifier)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(deviceIdentifier.ToString()));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        public static string ClientHash(Guid deviceIdentifier, string sharedSecret, string randomString)
        {
            var request = new SecurityRequest { ClientID = deviceIdentifier.ToString(), Entropy = randomString };
            return HMACHelper.GenerateHmac(sharedSecret, request.ToNameValueCollection());
        }
    }
}
