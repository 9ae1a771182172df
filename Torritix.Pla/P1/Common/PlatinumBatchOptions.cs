/*
 * Holds batch-sending, key-refresh and local storage limits with their defaults, and keeps one
 * process-wide instance through GetInstance.
 */
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class PlatinumBatchOptions
    {
        /// <summary>
        /// If Batch sending is set to true, Interval (in seconds) between each send  batch messages from device.
        /// </summary>
        public int BatchSendIntervalInSeconds { get; set; } = 180;

        /// <summary>
        /// Refresh the security key  after this period.
        /// Default value: 24 hours
        /// </summary>
        public int ProfileRefereshIntervalInSeconds { get; set; } = 86400;
        /// <summary>
        /// Client should treat existing key is expired  after this period.
        /// Default value: 2 days
        /// </summary>
        public int ProfileExpirationInSeconds { get; set; } = 172800;
        /// <summary>
        /// To Set Maximum Events per batch.
        /// Default is 25.
        /// </summary>
        public int BatchSize { get; set; } = 25;
        /// <summary>
        /// Number of retries to send batch request
        /// Default value: 1 
        /// </summary>
        public int BatchSendRetryCount { get; set; } = 1;
        /// <summary>
        /// Default 900 seconds, i.e. 15 minutes.
        /// </summary>
        public int SendThresholdInSeconds { get; set; } = 900;
        /// <summary>
        /// Delayed start in seconds.
        /// </summary>
        public int DelayedStartInSeconds { get; set; } = 60;
        /// <summary>
        /// Maximum size of messages to be store in  local file. default value is 1000
        /// </summary>
        public int MaxStoredMessages { get; set; } = 1000;

        /// <summary>
        /// Timestamp format of the event fields.
        /// </summary>
        internal const string LOGD = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Handle singleton pattern
        /// </summary>
        public static PlatinumBatchOptions _instance;
        /// <summary>
        /// The first non-null argument becomes the shared instance and every later argument is
        /// ignored, so settings must be complete before that first call. A null argument leaves the
        /// slot empty for the next caller. The outer check skips the lock once an instance exists.
        /// </summary>
        public static PlatinumBatchOptions GetInstance(PlatinumBatchOptions batchOptions)
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = batchOptions;
                    }
                }
            }
            return _instance;
        }
        /// <summary>
        /// Static initializers run before GetInstance can be called, so declaring the lock after
        /// the method does not matter.
        /// </summary>
        private static readonly object _instanceLock = new object();
    }
}
