/*
 * Holds the endpoint details parsed from the security API's JSON, which SenderAPI and ServerApi
 * read.
 */
using System;

namespace Torritix.D3.Azure.Entities
{
    public class EndPointInfo
    {
        public string NamespaceUrl { get; set; }

        public string EventHubName { get; set; }

        public string EventHubKey { get; set; }

        public string RuleName { get; set; }

        public string Token { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime ExpiresUtc { get; set; }

        /// <summary>
        /// For example, a token created at 10:00 and expiring at 10:20 has a time to live of 20
        /// minutes.
        /// </summary>
        public TimeSpan TokenTimeToLive { get { return ExpiresUtc - CreatedUtc; } }

        public string Publisher { get; set; }

        public string ConnectionString { get; set; }

        public int ParitionCount { get; set; }

        /// <summary>
        /// This is compared against UtcNow, so ExpiresUtc must be in UTC. It reads true from the
        /// expiry instant onward.
        /// </summary>
        public bool HasExpired { get { return (DateTime.UtcNow) >= ExpiresUtc; } }


        public int Priority { get; set; }

        public string GetClientResponseURL { get; set; }

        public override string ToString()
        {
            // The fields are pipe-separated in a fixed order, with the expiry shown to
            // milliseconds. CreatedUtc, Priority and GetClientResponseURL are not included.
            return string.Format("{0}|{1}|{2}|{3}|{4:yyyy-MM-dd HH:mm:ss.fff}|{5}|{6}|{7}|{8}", RuleName, NamespaceUrl, EventHubName, EventHubKey, ExpiresUtc, Token, Publisher, ParitionCount, ConnectionString);
        }
    }
}
