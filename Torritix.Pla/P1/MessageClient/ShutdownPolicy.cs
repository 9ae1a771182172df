/*
 * Describes a shutdown issued by the service: the reported status, how many days to stay shut
 * down, and when the policy was created and when it expires. ServicePolicyHelper compares
 * CreatedUtc to detect a changed file and uses HasExpired to decide whether to keep a policy.
 */
using System;
using System.Net;


namespace Torritix.Pla.P1.MessageClient
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ShutdownPolicy
    {
        public const double Shutdown_Default = 7.0;

        private double _shutdownDuration = 0;
        

        public string ServiceStatusCode { get; set; }
        public string ServiceStatusMessage { get; set; }
        public HttpStatusCode ServiceHttpStatus { get; set; }
        /// <summary>
        /// Non-positive durations become 7 on both set and get: setting 0 or -2, or never setting a
        /// value, reads back as 7.0.
        /// </summary>
        public double ShutdownDurationInDays
        {
            get
            {
                //set default to 7 if not set
                if (_shutdownDuration <= 0)
                {
                    _shutdownDuration = Shutdown_Default;
                }
                return _shutdownDuration;
            }

            set
            {
                _shutdownDuration = value;
                //set default to 7 if not set
                if (_shutdownDuration <= 0)
                {
                    _shutdownDuration = Shutdown_Default;
                }
            }
        }

        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }

        /// <summary>
        /// Compared with UtcNow, so ExpiresUtc must be in UTC; an unset ExpiresUtc
        /// (DateTime.MinValue) counts as already expired.
        /// </summary>
        public bool HasExpired { get { return DateTime.UtcNow >= ExpiresUtc; } }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public enum ServiceStatusCodes
    {
        FailedApiKeyDoesNotExist = 1205,
        FailedApiKeyInactive = 1212
    }
}
