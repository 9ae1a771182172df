/*
 * Writes SDK diagnostics to rolling log files through Serilog, one structured record per call.
 * ConfigureLogger must run first: it builds the single static logger under FolderPath/ApiKey/Log
 * and sets the two flags that every Info and Error overload checks before doing any work. Each
 * overload copies or builds a dictionary, adds Level, Message and Exception entries, and passes it
 * to LogToFile, which stamps the time and writes it. Failures while logging go to Trace instead of
 * reaching the caller, and Dispose releases the file logger so a later ConfigureLogger call can
 * build a new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public static class SDKLogger
    {
        #region Members
        /// <summary>
        /// Set only by ConfigureLogger from the configured level; while false, the matching
        /// overloads return without allocating anything.
        /// </summary>
        private static bool _canLogInfo;
        private static bool _canLogError;

        /// <summary>
        /// Reserved dictionary keys; the overloads write them after copying the caller's data, so
        /// entries the caller passed under these names are replaced.
        /// </summary>
        private const string LOG_LEVEL = "Level";
        private const string INFO_KEY = "Info";
        private const string ERROR_KEY = "Error";

        //User friendly shared date format in all SDKs 
        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fff zzz";
        public const string CORRELATIONID_KEY = "CorrelationId";

        //Optional Keys
        internal const string TIMESTAMP_KEY = "TimeStamp";
        internal const string EXCEPTION_KEY = "Exception";
        internal const string MESSAGE_KEY = "Message";

        public const string EVENT_SENT_TYPE_KEY = "SentType";

        /// <summary>
        /// Null until ConfigureLogger succeeds, and null again after Dispose.
        /// </summary>
        private static Logger _sdkLogger;
        #endregion

        #region Configure SDK Logger and its rolling functionality
        /// <summary>
        /// Runs once: a null configuration or an existing logger returns at once, so changed
        /// settings take effect only after Dispose. A missing SDKLogConfig is created, and
        /// out-of-range limits are corrected, on the caller's configuration object itself.
        /// </summary>
        public static void ConfigureLogger(MessageClientConfiguration configuration)
        {
            try
            {
                //If configuration value is null, we wont configure SDK logger
                if (configuration == null || _sdkLogger != null)
                    return;

                //Configuration must not be null and user should pass valid values
                if (configuration.SDKLogConfig == null)
                {
                    configuration.SDKLogConfig = new SDKLogConfiguration();
                }

                //LogLevel must be greater than None
                if (configuration.SDKLogConfig.LogLevel != SDKLogLevel.None)
                {
                    //FileSize should not be less than 500KB
                    if (configuration.SDKLogConfig.FileSizeLimitInBytes < 500 * 1024)
                    {
                        // Example: 100 KB (102,400 bytes) is below 512,000 and becomes 5,242,880
                        // bytes.
                        configuration.SDKLogConfig.FileSizeLimitInBytes = SDKLogConfiguration.DEFAULT_FILE_SIZE_LIMIT;
                    }

                    //RetainedCount must not be less than 1
                    if (configuration.SDKLogConfig.RetainedFileCountLimit < 1)
                    {
                        // Zero or negative counts become 5.
                        configuration.SDKLogConfig.RetainedFileCountLimit = SDKLogConfiguration.DEFAULT_RETAIN_FILE_COUNT_LIMIT;
                    }

                    //Logic to create log file path and accesibility changes
                    string directoryPath = Path.Combine(configuration.FolderPath, configuration.ApiKey, "Log");
                    // The folder must exist before Serilog opens the file. Path.Combine throws
                    // ArgumentNullException, an ArgumentException, when FolderPath or ApiKey is
                    // null, and that is rethrown below.
                    SecureFileHelper.CreateSecureDirectory(directoryPath);

                    // With daily rolling, Serilog inserts the period stamp before the extension,
                    // and size-based rolls within one day add a sequence suffix; the retained
                    // count limits how many of these files are kept.
                    string logFilePath = Path.Combine(directoryPath, "PlatinumLog_.log");

                    // Only the rendered message is written, with no Serilog timestamp or level,
                    // which is why LogToFile adds TimeStamp to the data itself; the :lj format
                    // renders the destructured dictionary as JSON.
                    const string outputTemplate = "{Message:lj}";

                    // None never reaches this switch; the default branch covers any other enum
                    // value by turning both flags off.
                    switch (configuration.SDKLogConfig.LogLevel)
                    {
                        case SDKLogLevel.All:
                            _canLogInfo = true;
                            _canLogError = true;
                            break;
                        case SDKLogLevel.Info:
                            _canLogInfo = true;
                            _canLogError = false;
                            break;
                        case SDKLogLevel.Error:
                            _canLogInfo = false;
                            _canLogError = true;
                            break;
                        default:
                            _canLogInfo = false;
                            _canLogError = false;
                            break;
                    }

                    // Every record is written at Information, so the minimum-level filter never
                    // drops one and level filtering rests on the two flags. shared: true lets more
                    // than one process append to the same file.
                    _sdkLogger = new LoggerConfiguration()
                        .WriteTo.File(logFilePath, restrictedToMinimumLevel: LogEventLevel.Information,
                       outputTemplate: outputTemplate,
                       fileSizeLimitBytes: configuration.SDKLogConfig.FileSizeLimitInBytes,
                       shared: true,
                       rollingInterval: RollingInterval.Day,
                       rollOnFileSizeLimit: true,
                       retainedFileCountLimit: configuration.SDKLogConfig.RetainedFileCountLimit
                       ).CreateLogger();

                }
                else
                {
                    _canLogInfo = false;
                    _canLogError = false;
                }
            }
            catch (ArgumentException)
            {
                // ArgumentExceptions, such as null or invalid path parts, reach the caller; any
                // other failure is traced and leaves _sdkLogger null.
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
                /*Eat all other exceptions*/
            }
        }
        #endregion

        #region INFO

        /// <summary>
        /// Produces a record with only Level, Message and TimeStamp.
        /// </summary>
        public static void Info(string value)
        {
            if (_canLogInfo)
                SDKLog(INFO_KEY, value);
        }

        public static void Info(Dictionary<string, string> data, string info)
        {
            if (_canLogInfo)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);
                    data[LOG_LEVEL] = SDKLogLevel.Info.ToString();
                    data[MESSAGE_KEY] = info;

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }

        }
        public static void Info(Dictionary<string, string> data, string key, string value, string info)
        {
            if (_canLogInfo)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

                    data[LOG_LEVEL] = SDKLogLevel.Info.ToString();
                    data[MESSAGE_KEY] = info;
                    // Written after the reserved keys, so a key of Level or Message replaces that
                    // entry; a null key throws, and that record is dropped after tracing.
                    data[key] = value;

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }

        }

        #endregion

        #region ERROR

        public static void Error(string value)
        {
            if (_canLogError)
                SDKLog(ERROR_KEY, value);
        }

        public static void Error(Dictionary<string, string> data, string errorMessage)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

                    data[LOG_LEVEL] = SDKLogLevel.Error.ToString();
                    data[MESSAGE_KEY] = errorMessage;

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        public static void Error(Dictionary<string, string> data, Exception exception)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

                    data[LOG_LEVEL] = SDKLogLevel.Error.ToString();
                    // The exception goes through ExceptionAnalyzer.HideSensitiveData before its
                    // string form is stored; if that returns null, the Exception entry holds null.
                    data[EXCEPTION_KEY] = ExceptionAnalyzer.HideSensitiveData(exception)?.ToString();

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        public static void Error(Dictionary<string, string> data, string errorMessage, Exception exception)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

                    data[LOG_LEVEL] = SDKLogLevel.Error.ToString();
                    data[MESSAGE_KEY] = errorMessage;
                    data[EXCEPTION_KEY] = ExceptionAnalyzer.HideSensitiveData(exception)?.ToString();

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        public static void Error(Dictionary<string, string> data, string key, string value, string errorMessage)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    data = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

                    data[LOG_LEVEL] = SDKLogLevel.Error.ToString();
                    data[MESSAGE_KEY] = errorMessage;
                    // Follows the same order as the Info overload, so this key can replace Level
                    // or Message.
                    data[key] = value;

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        /// <summary>
        /// Builds a fresh dictionary, so no caller data goes into the record.
        /// </summary>
        public static void Error(string message, Exception exception)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    var data = new Dictionary<string, string>
                    {
                        [LOG_LEVEL] = SDKLogLevel.Error.ToString(),
                        [MESSAGE_KEY] = message,
                        [EXCEPTION_KEY] = ExceptionAnalyzer.HideSensitiveData(exception)?.ToString()
                    };

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        public static void Error(Exception exception)
        {
            if (_canLogError)
            {
                try
                {
                    //Intially we will not have data set
                    //Log more data optional keys which we will enable only for logging 
                    var data = new Dictionary<string, string>
                    {
                        [LOG_LEVEL] = SDKLogLevel.Error.ToString(),
                        [EXCEPTION_KEY] = ExceptionAnalyzer.HideSensitiveData(exception)?.ToString()
                    };

                    LogToFile(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared by the single-string Info and Error overloads; the level text comes from INFO_KEY
        /// or ERROR_KEY, which match the SDKLogLevel names the other overloads write.
        /// </summary>
        private static void SDKLog(string level, string value)
        {
            try
            {
                var data = new Dictionary<string, string>
                {
                    [LOG_LEVEL] = level,
                    [MESSAGE_KEY] = value
                };

                LogToFile(data);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Mutates the dictionary it is given by adding TimeStamp, which is why the public
        /// overloads pass a copy.
        /// </summary>
        private static void LogToFile(Dictionary<string, string> data)
        {
            try
            {
                //As we need bigger form of time, modifying with system time instead
                data[TIMESTAMP_KEY] = DateTime.Now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                // The @ operator makes Serilog destructure the dictionary into key/value
                // properties instead of calling ToString, and the explicit \n ends each record
                // because the template has no newline. TimeStamp is local time with its UTC
                // offset, formatted in the invariant culture so every record uses the same
                // separators.
                _sdkLogger.Information("{@Data}\n", data);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Closes the file sink and clears the logger so ConfigureLogger can build a new one; the
        /// two flags are left as they were.
        /// </summary>
        public static void Dispose()
        {
            if (_sdkLogger != null)
            {
                _sdkLogger.Dispose();
                _sdkLogger = null;
            }
        }
        #endregion
    }

}
