/*
 * Holds one endpoint's connection details and token for an event hub, along with its creation and
 * expiry times, partition count, priority and protocol order; HasExpired is derived from
 * ExpiresUtc each time it is read.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common.Dto
{
    [ComVisible(true)]
    public class EndPointInfo
    {
        public string NamespaceUrl { get; set; }
        public string EventHubName { get; set; }
        public string EventHubKey { get; set; }
        public string RuleName { get; set; }
        public string Token { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public TimeSpan TokenTimeToLive { get; set; }
        public string Publisher { get; set; }
        public string ConnectionString { get; set; }
        public int ParitionCount { get; set; }
        /// <summary>
        /// Compares against the current UTC clock on every read. A token counts as expired at the
        /// exact expiry instant, and an unset ExpiresUtc (DateTime.MinValue) always reads as
        /// expired.
        /// </summary>
        public bool HasExpired { get { return DateTime.UtcNow >= ExpiresUtc; } }
        public int Priority
        {
            get;
            set;
        }

        public string ProtocolOrder
        {
            get;
            set;
        }

        /// <summary>
        /// Delegates to object.ToString, so it returns the type name, not any field values.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
