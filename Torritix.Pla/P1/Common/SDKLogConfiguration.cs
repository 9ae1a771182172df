/*
 * Holds the log level, per-file size cap and retained file count for the SDK file logger. The
 * limits described below are enforced by SDKLogger.ConfigureLogger, which writes corrected values
 * back, not by these setters.
 */
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class SDKLogConfiguration
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, used both as the default and as the replacement for
        /// values under 500 KB.
        /// </summary>
        internal const long DEFAULT_FILE_SIZE_LIMIT = 5 * 1024 * 1024; // 5 MB
        internal const int DEFAULT_RETAIN_FILE_COUNT_LIMIT = 5;

        /// <summary>
        /// Enum to provide  SDK Log Level
        /// Options of SDKLogLevel.None
        ///         SDKLogLevel.Info
        ///         SDKLogLevel.Error
        ///         SDKLogLevel.All
        /// </summary>
        public SDKLogLevel LogLevel { get; set; }

        /// <summary>
        /// Set File size limit
        /// Default Value: 5 MB
        /// Minimum value should be greater than 500 KB(i.e., 500*1024)
        /// If the value is less than 500Kb we will set it to default i.e., 5MB
        /// </summary>
        public long FileSizeLimitInBytes { get; set; } = DEFAULT_FILE_SIZE_LIMIT;

        /// <summary>
        /// Retained count of log files
        /// Default value = 5
        /// If the value is less than 1, we will set it to default i.e., 5
        /// </summary>
        public int RetainedFileCountLimit { get; set; } = DEFAULT_RETAIN_FILE_COUNT_LIMIT;
    }
}
