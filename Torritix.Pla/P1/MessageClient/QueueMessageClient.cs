/*
 * Builds JSON for heartbeat, one-time ping, counter, metric, complex and DDV hardware events,
 * tries to send each one in real time, and hands the JSON to MessageHelper.QueueEvent when a send
 * fails. GetInstance creates one shared instance once the configuration is valid. ScheduleStart
 * arms a one-shot timer; when it fires, it builds a Quartz scheduler that runs a send job and a
 * profile-refresh job at intervals taken from PlatinumBatchOptions. Every real-time send goes
 * through SendEvent, which checks the shutdown policy, loads the device and application profiles
 * and the event hub endpoint on first use, then builds and sends the message. Those cached values
 * live in instance fields shared with the job listener's reload callback, and static locks
 * serialize their loading.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Torritix.Pla.SDKPlatformWrapper;
using Torritix.Pla.SDKPlatformWrapper.Factory;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Timers;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Client to send message
    /// </summary>
    [ComVisible(true)]
    public sealed class QueueMessageClient : IDisposable
    {
        /// <summary>
        /// Guards creation in GetInstance so two threads that both see a null instance cannot each
        /// construct one.
        /// </summary>
        static readonly object _instanceLock = new object();
        /// <summary>
        /// Serializes LoadProfiles, which SendEvent calls and the job listener's Reload_Profile
        /// event also calls, so a scheduler thread and a caller thread cannot rebuild the profile
        /// file at the same time.
        /// </summary>
        static readonly object _profileLock = new object();
        /// <summary>
        /// Serializes LoadEndPointInfo, so one thread at a time reads, fetches or saves the
        /// endpoint file.
        /// </summary>
        static readonly object _endPointLock = new object();

        /// <summary>
        /// Device profile, loaded on the first send or on a listener reload. SendEvent reads its
        /// Device, so a loaded profile must have a non-null Device. Clear resets it to null.
        /// </summary>
        private Profile _profile;
        /// <summary>
        /// Built once inside LoadProfiles while it is null and then kept, so later profile reloads
        /// do not change it. Only Clear resets it.
        /// </summary>
        private ApplicationProfile _applicationProfile;
        /// <summary>
        /// Applied to non-blank string values before they are validated, in QueueMetricEvent when
        /// encryption is flagged and in QueueComplexEvent for every value. It is also wrapped in a
        /// DecryptionHelper for the send job and for BuildMessage. It may be null, in which case
        /// values pass through unchanged.
        /// </summary>
        private Func<string, string> _decryptionCallback;
        /// <summary>
        /// Set only by GetInstance and reset to null by Dispose and Clear, so the next GetInstance
        /// call after either of those builds a fresh client.
        /// </summary>
        internal static QueueMessageClient _instance;

        /// <summary>
        /// Stays null until the start timer fires. A scheduler that has been shut down is replaced
        /// by a new one on the next timer firing.
        /// </summary>
        private IScheduler _scheduler;
        /// <summary>
        /// While this is non-null, ScheduleStart does nothing. It is set to null only by
        /// ScheduleStop, so a start can be armed once per stop.
        /// </summary>
        private System.Timers.Timer _startTimer;
        /// <summary>
        /// Holds the key of the scheduled send job once the scheduler is built. ScheduleStop clears
        /// it.
        /// </summary>
        private JobKey _sendJobKey;

        /// <summary>
        /// Get SDK configuration
        /// </summary>
        public MessageClientConfiguration Configuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Get latest event hub endpoint information
        /// </summary>
        public EndPointInfo EventHubInfo
        {
            // Set only by LoadEndPointInfo and reset by Clear. SendEvent reloads it whenever it is
            // null or has expired.
            get;
            private set;
        }

        /// <summary>
        /// Get SDK Platform client
        /// </summary>
        internal SDKPlatformClient SDKPlatformClient
        {
            // Created in the constructor from the shared SDKClientFactory instance.
            get;
            private set;
        }

        /// <summary>
        /// Lets no outside code construct the class; construction goes only through GetInstance.
        /// </summary>
        private QueueMessageClient()
        {

        }

        /// <summary>
        /// Stores the configuration and callback, creates the platform client, sets up the batch
        /// options, then checks the folder. A folder that cannot be accessed throws
        /// FolderPathException out of GetInstance before _instance is assigned, so a later call
        /// tries again.
        /// </summary>
        private QueueMessageClient(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            this.Configuration = configuration;
            _decryptionCallback = decryptionCallback;

            SDKPlatformClient = new SDKPlatformClient(SDKClientFactory.GetInstance());

            if (configuration.BatchOptions != null)
            {
                // The return value is discarded. Later code reads the batch settings through
                // PlatinumBatchOptions._instance: the start delay, the batch size and the two job
                // intervals.
                PlatinumBatchOptions.GetInstance(configuration.BatchOptions);
            }
            else
            {
                // Without configured batch options, a default-constructed PlatinumBatchOptions
                // supplies those settings instead.
                PlatinumBatchOptions.GetInstance(new PlatinumBatchOptions());
            }

            // This check runs last, after the logger and platform client exist, so a bad path
            // fails the whole construction.
            if (FileHelper.CheckPath(configuration.FolderPath) == false)
            {
                throw new FolderPathException("Platinum Folder Path(" + configuration.FolderPath + ") not accessible");
            }
        }

        /// <summary>
        /// Event delegae for catching SDK exception events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void ExceptionEventHandler(object sender, ExceptionReachedEventArgs e);

        /// <summary>
        /// Event hanlder for catching SDK exception events
        /// </summary>
        public event ExceptionEventHandler ExceptionEvent;

        /// <summary>
        /// Creates a singleton instace of the Queue Message client. Caller is responsible for Disposing the object
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="decryptionCallback">function which performs data descrpytion</param>
        /// <returns></returns>
        public static QueueMessageClient GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            // Validity is checked on every call. An invalid configuration throws even when an
            // instance already exists. A valid but different configuration returns the existing
            // instance, and its new settings and callback are ignored.
            if (configuration.IsValidConfiguration)
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops a second thread that also passed the outer test from
                // building another client. The logger is configured only for the call that
                // actually creates the instance.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            SDKLogger.ConfigureLogger(configuration);
                            _instance = new QueueMessageClient(configuration, decryptionCallback);
                        }
                    }
                }

                return _instance;
            }

            throw new ArgumentException("Configration is invalid. Please provide all the required configuration");
        }

        /// <summary>
        /// Get the current queue message client instance
        /// </summary>
        /// <returns></returns>
        internal static QueueMessageClient GetInstance()
        {
            // Returns null before the first successful GetInstance(configuration, callback) and
            // after Dispose or Clear.
            return _instance;
        }

        /// <summary>
        /// Schedules the Queue Message Client to start with the delay configured during initial configuration
        /// </summary>
        public void ScheduleStart()
        {
            // Arms the timer only once. With DelayedStartInSeconds of 30, the Interval becomes 30
            // * 1000 = 30000 ms, and AutoReset false makes it fire once. A delay of zero or less
            // makes the Interval setter throw ArgumentException, which leaves _startTimer null.
            if (_startTimer == null)
            {
                _startTimer = new System.Timers.Timer()
                {
                    AutoReset = false,
                    Enabled = true,
                    Interval = PlatinumBatchOptions._instance.DelayedStartInSeconds * 1000
                };
                // The handler is attached before Start, so the single firing cannot be missed.
                _startTimer.Elapsed += StartTimer_Elapsed;
                _startTimer.Start();
            }
        }

        /// <summary>
        /// Start the Quartz scheduler. Depends on the settings, it will start schedulers to
        /// take care of message sending to backend
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread pool thread. Every exception is caught so that nothing escapes the
            // timer callback: folder failures go to ExceptionEvent subscribers and all other
            // errors are only logged.
            try
            {
                // Stops the one-shot timer. The timer object is kept so that ScheduleStart stays a
                // no-op until ScheduleStop.
                _startTimer.Stop();

                // A scheduler that is already running is left as it is. After ScheduleStop it
                // reports IsShutdown, and a new scheduler with both jobs is built here.
                if (_scheduler == null || _scheduler.IsShutdown)
                {
                    // Three worker threads are configured for the two jobs.
                    StdSchedulerFactory factory = new StdSchedulerFactory(new NameValueCollection
                    {
                        { "quartz.threadPool.threadCount", "3" },
                        { "quartz.scheduler.instanceName", "TorritixPlatinumScheduler" }
                    });

                    // The async Quartz calls are blocked on with GetAwaiter().GetResult(), which
                    // rethrows the original exception instead of an AggregateException, so the
                    // catch clauses below match on the real type.
                    _scheduler = factory.GetScheduler().GetAwaiter().GetResult();

                    // Create the job
                    IJobDetail sendMessageJob = JobBuilder.Create<SendMessageJob>()
                                .UsingJobData("config-ApiKey", Configuration.ApiKey)
                                .UsingJobData("config-SecretKey", Configuration.SecretKey)
                                                              .UsingJobData("config-Timeout", Configuration.Timeout.ToString())
                                .UsingJobData("config-WebSvcEndPoint", Configuration.WebSvcEndPoint)
                                .UsingJobData("setting-FolderPath", SettingHelper.GetFolderPath(Configuration.FolderPath))
                                .UsingJobData("setting-Batch-Size", PlatinumBatchOptions._instance.BatchSize.ToString())
                                .UsingJobData("setting-Instance-Name", Assembly.GetExecutingAssembly().GetName().Name)
                                .UsingJobData("config-AppVersion", Configuration.ApplicationVersion)
                                .WithIdentity("sendMessages", "jobs")
                                .Build();

                    // The decryption callback and the proxy object are not strings, so they are
                    // put into the built job's JobDataMap directly, with the callback wrapped in a
                    // DecryptionHelper.
                    sendMessageJob.JobDataMap.Put("config-DecryptionCallback", new DecryptionHelper(_decryptionCallback));
                    sendMessageJob.JobDataMap.Put("config-Proxy", Configuration.UserProxy);

                    // Fires as soon as the scheduler starts, then repeats without end. With
                    // BatchSendIntervalInSeconds of 60 it runs at 0 s, 60 s, 120 s and so on.
                    ITrigger trigger = TriggerBuilder.Create()
                        .WithIdentity("messageTrigger", "jobs")
                        .StartNow()
                        .WithSimpleSchedule(x => x.WithIntervalInSeconds(PlatinumBatchOptions._instance.BatchSendIntervalInSeconds).RepeatForever())
                        .Build();

                    // The profile-refresh job gets only the resolved folder path and the API key.
                    IJobDetail refereshProfile = JobBuilder.Create<DeviceProfileJob>()
                                .UsingJobData("setting-FolderPath", SettingHelper.GetFolderPath(Configuration.FolderPath))
                                .UsingJobData("config-ApiKey", Configuration.ApiKey)
                                .WithIdentity("refreshProfile", "jobs")
                                .Build();

                    // Repeats every ProfileRefereshIntervalInSeconds, also starting immediately.
                    ITrigger profileTrigger = TriggerBuilder.Create()
                        .WithIdentity("profileTrigger", "jobs")
                        .StartNow()
                        .WithSimpleSchedule(x => x.WithIntervalInSeconds(PlatinumBatchOptions._instance.ProfileRefereshIntervalInSeconds).RepeatForever())
                        .Build();

                    // The listener carries job events back to this client: Exception_Reached is
                    // re-raised through ExceptionEvent, and Reload_Profile runs LoadProfiles under
                    // _profileLock. Matching any group makes it cover both jobs.
                    JobListener listener = new JobListener();
                    listener.Exception_Reached += ExceptionReached;
                    listener.Reload_Profile += LoadProfiles;

                    _scheduler.ListenerManager.AddJobListener(listener, GroupMatcher<JobKey>.AnyGroup());

                    // Both jobs are scheduled before Start, so each StartNow trigger fires as soon
                    // as the scheduler starts.
                    _scheduler.ScheduleJob(sendMessageJob, trigger).GetAwaiter().GetResult();
                    _scheduler.ScheduleJob(refereshProfile, profileTrigger).GetAwaiter().GetResult();

                    _sendJobKey = sendMessageJob.Key;
                    _scheduler.Start().GetAwaiter().GetResult();
                }
            }
            catch (FolderPathException fpx)
            {
                // Only folder failures reach ExceptionEvent subscribers. Because _startTimer stays
                // non-null, ScheduleStart will not re-arm until ScheduleStop runs.
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(fpx));
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the client keeps working for real-time
                // sends, which do not depend on the scheduler.
                SDKLogger.Error("Delayed start", ex);
            }
        }

        /// <summary>
        /// Stop and shutdown the Quartz scheduler
        /// </summary>
        public void ScheduleStop()
        {
            // Setting the timer to null lets ScheduleStart arm a new delayed start after a stop.
            // The old timer is disposed first, so a delayed start not yet run never fires.
            _startTimer?.Dispose();
            _startTimer = null;
            // Clears the send job key before the scheduler is shut down.
            _sendJobKey = null;
            // When the timer never fired, _scheduler is null and there is nothing to shut down.
            // The returned task is not waited on.
            _scheduler?.Shutdown();
        }

        /// <summary>
        /// Dispose queue message client instance
        /// </summary>
        public void Dispose()
        {
            // Stops the scheduler and releases the singleton, so the next GetInstance builds a new
            // client with its own configuration. The logger is disposed last.
            ScheduleStop();
            _instance = null;
            SDKLogger.Dispose();
        }

        /// <summary>
        /// Clear client instance so the device profile will be created during next initiatlization
        /// </summary>
        public void Clear()
        {
            // Does everything Dispose does and also drops the cached callback, both profiles and
            // the endpoint. If the caller keeps using this object, the next send reloads the
            // profile and endpoint from the folder and passes values through without the callback.
            ScheduleStop();
            _instance = null;
            _decryptionCallback = null;
            _profile = null;
            _applicationProfile = null;
            EventHubInfo = null;
            SDKLogger.Dispose();
        }

        /// <summary>
        /// Send hearbeat event
        /// </summary>
        /// <returns>Event status</returns>
        public EventResult Heartbeat()
        {
            // QueueSoftwarePredefinedEvent catches its own exceptions, so this synchronous call
            // returns a failed result instead of throwing.
            return QueueSoftwarePredefinedEvent(SoftwareEventType.HB);
        }

        /// <summary>
        /// Async method to send heart beat event
        /// </summary>
        /// <returns>Event status</returns>
        public async Task<EventResult> HeartbeatAsync()
        {
            // Every async wrapper runs the synchronous path on the thread pool. It turns any
            // exception that path lets escape into a failed RealTime result and logs it under the
            // wrapper's name.
            try
            {
                return await Task.Run(() => QueueSoftwarePredefinedEvent(SoftwareEventType.HB));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("HeartbeatAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send one time ping event
        /// </summary>
        /// <returns>Event status</returns>
        public EventResult OneTimePing()
        {
            // Same route as Heartbeat, with the one-time ping event type.
            return QueueSoftwarePredefinedEvent(SoftwareEventType.OTP);
        }

        /// <summary>
        /// Async method to send onetime ping event
        /// </summary>
        /// <returns></returns>
        public async Task<EventResult> OneTimePingAsync()
        {
            try
            {
                // Same thread-pool wrapping as HeartbeatAsync, for the one-time ping.
                return await Task.Run(() => QueueSoftwarePredefinedEvent(SoftwareEventType.OTP));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("OneTimePingAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send custom event with only counter flag value
        /// </summary>
        /// <param name="eventTag">Counter tag</param>
        /// <returns>Event status</returns>
        public EventResult LogEvent(string eventTag)
        {
            // There is no catch here: a null or empty tag throws ArgumentException from
            // BuildCounterTagEvent straight to the caller, while the async form returns it as a
            // failed result.
            return QueueCounterTagEvent(eventTag);
        }

        /// <summary>
        /// Async method to send custom event with only counter flag value
        /// </summary>
        /// <param name="eventTag"></param>
        /// <returns></returns>
        public async Task<EventResult> LogEventAsync(string eventTag)
        {
            try
            {
                // Build failures escape QueueCounterTagEvent and are caught here as a failed
                // result.
                return await Task.Run(() => QueueCounterTagEvent(eventTag));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send custom event value (boolean format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventState">boolean value</param>
        /// <returns>Event status</returns>
        public EventResult LogEvent(string eventTag, bool eventState)
        {
            // bool.ToString gives "True" or "False". Encryption is off, so the callback is not
            // applied to this value.
            return QueueMetricEvent(eventTag, eventState.ToString(), false);
        }

        /// <summary>
        /// Async method to send custom event value (boolean format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventState">boolean value</param>
        /// <returns>Event status</returns>
        public async Task<EventResult> LogEventAsync(string eventTag, bool eventState)
        {
            try
            {
                // Same conversion as the synchronous form; a build failure becomes a failed result
                // here instead of an exception.
                return await Task.Run(() => QueueMetricEvent(eventTag, eventState.ToString(), false));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send custom event value (double format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">double value</param>
        /// <returns>Event status</returns>
        public EventResult LogEvent(string eventTag, double eventValue)
        {
            // The invariant culture keeps the decimal point fixed: 1.5 becomes "1.5" even under a
            // culture that writes "1,5", which keeps the value consistent across machines.
            return QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture), false);
        }

        /// <summary>
        /// Async method to send custom event value (double format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">double value</param>
        /// <returns>Event status</returns>
        public async Task<EventResult> LogEventAsync(string eventTag, double eventValue)
        {
            try
            {
                // Same invariant-culture conversion as the synchronous overload.
                return await Task.Run(() => QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture), false));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send custom event value (string format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">string value</param>
        /// <returns>Event status</returns>
        public EventResult LogEvent(string eventTag, string eventValue)
        {
            // String values are the only single-value events flagged for encryption. The
            // callback's output is used for validation, and SoftwareMetricEvent is told encryption
            // is supported.
            return QueueMetricEvent(eventTag, eventValue, true);
        }

        /// <summary>
        /// Async method to send custom event value (string format)
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">string value</param>
        /// <returns>Event status</returns>
        public async Task<EventResult> LogEventAsync(string eventTag, string eventValue)
        {
            try
            {
                // Runs the same encryption-flagged path as the synchronous string overload.
                return await Task.Run(() => QueueMetricEvent(eventTag, eventValue, true));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send DDV alert event status
        /// </summary>
        /// <param name="filePath">File to be sent</param>
        /// <returns>Event status</returns>
        internal EventResult LogEventDdvAlert(string filePath)
        {
            // Any failure while compressing the file, building the event or sending it is turned
            // into a failed RealTime result.
            try
            {
                return LogDdvEvent(HardwareEventType.DdvAlert, filePath);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvAlert", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Asyn method to send DDV alert event status
        /// </summary>
        /// <param name="filePath">File to be sent</param>
        /// <returns>Event status</returns>
        internal async Task<EventResult> LogEventDdvAlertAsync(string filePath)
        {
            try
            {
                // Same DdvAlert path run on the thread pool, with failures logged under the async
                // name.
                return await Task.Run(() => LogDdvEvent(HardwareEventType.DdvAlert, filePath));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvAlertAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send DDV summary file event status
        /// </summary>
        /// <param name="filePath">File to be sent</param>
        /// <returns>Event status</returns>
        internal EventResult LogEventDdvSummary(string filePath)
        {
            try
            {
                // Same route as the alert, with the daily summary event type.
                return LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvSummary", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Async method to send DDV summary file event status
        /// </summary>
        /// <param name="filePath">File to be sent</param>
        /// <returns>Event status</returns>
        internal async Task<EventResult> LogEventDdvSummaryAsync(string filePath)
        {
            try
            {
                // The daily summary version of the async DDV path.
                return await Task.Run(() => LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvSummaryAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Send custom event value
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">List of key-value pairs</param>
        /// <returns>Event status</returns>
        public EventResult LogEvent(string eventTag, List<KeyValuePair<string, string>> eventValue)
        {
            // QueueComplexEvent reads eventValue.Count first, so a null list throws
            // NullReferenceException to this caller. The async form returns it as a failed result
            // instead.
            return QueueComplexEvent(eventTag, eventValue);
        }

        /// <summary>
        /// Async method to send custom event value
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">List of key-value pairs</param>
        /// <returns>Event status</returns>
        public async Task<EventResult> LogEventAsync(string eventTag, List<KeyValuePair<string, string>> eventValue)
        {
            try
            {
                // Runs the complex path on the thread pool; a null list or build failure becomes a
                // failed result here.
                return await Task.Run(() => QueueComplexEvent(eventTag, eventValue));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Exception = ex };
            }
        }

        /// <summary>
        /// Build JSON for Predefined events
        /// </summary>
        /// <param name="eventType">Type of software event</param>
        /// <param name="traceData">Additional trace data</param>
        /// <returns>JSON data of the event</returns>
        private static string BuildSoftwarePredefinedEvent(SoftwareEventType eventType, Dictionary<string, string> traceData)
        {
            // Only HB and OTP are accepted. Any other value throws before the try block, so it is
            // not logged here.
            if (eventType != SoftwareEventType.HB && eventType != SoftwareEventType.OTP)
            {
                throw new ArgumentException("This type of software event is not supported", nameof(eventType));
            }

            // methodName records the current step, so the error log names the step that failed.
            string methodName = string.Empty;

            try
            {
                methodName = "Get Event profile";
                SoftwareEvent eventContext = new SoftwareEvent(eventType);
                // Writes the event's unique id into the caller's trace dictionary. TryGetEUID
                // later copies it into the result, and the send and error logs can include it.
                traceData["EUID"] = eventContext.EventUniqueId.ToString();
                methodName = "Get the event JSON";
                return eventContext.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, methodName, ex);
                // Rethrows with the original stack. QueueSoftwarePredefinedEvent catches it and
                // returns a failed result without queueing, because no JSON exists yet.
                throw;
            }
        }

        /// <summary>
        /// Build JSON for Custom event with only counter flag value
        /// </summary>
        /// <param name="eventTag">Counter event tag</param>
        /// <param name="traceData">Additional trace data</param>
        /// <returns>JSON data of the event</returns>
        private string BuildCounterTagEvent(string eventTag, Dictionary<string, string> traceData)
        {
            // A null or empty tag throws outside the try block, so it is neither logged here nor
            // caught by QueueCounterTagEvent.
            if (string.IsNullOrEmpty(eventTag))
            {
                throw new ArgumentException("Custom event tag cannot be empty", nameof(eventTag));
            }

            string methodName = string.Empty;

            try
            {
                // The rest follows the same step-tracking pattern as BuildSoftwarePredefinedEvent.
                methodName = "Get Generic event profile";
                SoftwareEventCounter eventContext = new SoftwareEventCounter(eventTag);
                traceData["EUID"] = eventContext.EventUniqueId.ToString();
                methodName = "Get event json";
                return eventContext.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, methodName, ex);
                throw;
            }
        }

        /// <summary>
        /// Build JSON for custom events
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">Event value</param>
        /// <param name="traceData">Addition trace data</param>
        /// <returns>JSON data of the event</returns>
        private string BuildMetricEvent(string eventTag, string eventValue, Dictionary<string, string> traceData, bool isEncryptionSupported = false)
        {
            // Only the tag is checked. A null or empty value is handed to SoftwareMetricEvent as
            // it is.
            if (string.IsNullOrEmpty(eventTag))
            {
                throw new ArgumentException("Custom event tag cannot be empty", nameof(eventTag));
            }
            string methodName = string.Empty;
            try
            {
                methodName = "Get Generic event profile";
                // Receives the original value, not the callback's output, together with the
                // encryption flag.
                SoftwareMetricEvent metricEventContext = new SoftwareMetricEvent(eventTag, eventValue, isEncryptionSupported);
                traceData["EUID"] = metricEventContext.EventUniqueId.ToString();
                methodName = "Get event json";
                return metricEventContext.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, methodName, ex);
                throw;
            }
        }

        /// <summary>
        /// Build JSON for complex custom events
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">List of key-value data</param>
        /// <param name="traceData">Trace data</param>
        /// <returns>JSON data of the event</returns>
        private string BuildComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue, Dictionary<string, string> traceData)
        {
            // Three checks run in order: the tag, a non-empty list, then every key non-empty.
            // Values may be empty. For example, [("a", ""), ("", "x")] passes the first two checks
            // and fails the third.
            if (string.IsNullOrEmpty(eventTag))
            {
                throw new ArgumentException("Event tag cannot be empty", nameof(eventTag));
            }
            if (eventValue == null || eventValue.Count <= 0)
            {
                throw new ArgumentException("Event value cannot be empty", nameof(eventValue));
            }
            if (eventValue.Any(data => string.IsNullOrEmpty(data.Key)))
            {
                throw new ArgumentException("Event value data cannot be empty", nameof(eventValue));
            }

            string methodName = string.Empty;
            try
            {
                methodName = "Get Generic event profile";
                // The encryption flag is always true for complex events, matching
                // QueueComplexEvent, which applies the callback to every non-blank value.
                SoftwareComplexEvent complexEvent = new SoftwareComplexEvent(eventTag, eventValue, true);

                traceData["EUID"] = complexEvent.EventUniqueId.ToString();

                methodName = "Get event json";
                return complexEvent.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, methodName, ex);
                throw;
            }
        }

        /// <summary>
        /// Send event to Queue, which will cause the event to be batched and sent 
        /// asyncronously
        /// </summary>
        /// <param name="eventJson">JSON object of the event</param>
        private void QueueEvent(string eventJson)
        {
            // Hands the already built JSON to the offline path, together with the API key and the
            // configured folder.
            MessageHelper.QueueEvent(eventJson, Configuration.ApiKey, Configuration.FolderPath);
        }

        /// <summary>
        /// Load the profiles
        /// </summary>
        /// <param name="path"></param>
        private void LoadProfiles(string path)
        {
            // Starts as true, so both a missing file and a file that parses to null lead to
            // rebuilding the profile.
            bool fileIsInvalid = true;

            try
            {
                lock (_profileLock)
                {
                    // Builds <path>/<API-key subfolder>/<settings file name> with the platform
                    // separator. The path argument comes from SettingHelper.GetFolderPath, whether
                    // the caller is SendEvent or the listener.
                    string profileFilePath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(Configuration.ApiKey) + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();
                    if (FileHelper.FileExists(profileFilePath))
                    {
                        _profile = FileHelper.GetDeviceProfileFromFile(profileFilePath);
                        if (_profile != null)
                        {
                            fileIsInvalid = false;
                        }
                    }

                    if (fileIsInvalid)
                    {
                        // Builds a new profile and saves it to the same path, so the next load can
                        // read it from the file.
                        _profile = MessageHelper.BuildAndSaveProfile(profileFilePath);
                    }
                    // A rebuilt profile is checked too: SendEvent dereferences _profile.Device, so
                    // a profile without a Device is rejected here.
                    if (_profile == null || _profile.Device == null)
                    {
                        throw new Exception("Device Profile is not valid");
                    }

                    // The application profile is built only on the first load. Later reloads
                    // refresh the device profile but keep the first application profile.
                    if (_applicationProfile == null)
                    {
                        _applicationProfile = new ApplicationProfile
                        {
                            DeviceApplicationId = MessageHelper.GetDeviceApplicationId(Configuration.ApiKey, path),
                            ApplicationKey = Configuration.ApiKey,
                            ApplicationVersion = Configuration.ApplicationVersion
                        };
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load end point information of EventHub
        /// </summary>
        /// <param name="path"></param>
        private void LoadEndPointInfo(string path)
        {
            // Stays null when the endpoint file is missing, which forces a fetch below.
            EndPointInfo info = null;

            try
            {
                lock (_endPointLock)
                {
                    string endpointFile = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(Configuration.ApiKey) + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();
                    if (FileHelper.FileExists(endpointFile))
                    {
                        info = FileHelper.GetEndPointInfoFromFile(endpointFile);
                        // Returns early when the cached endpoint is still valid and the file holds
                        // the same CreatedUtc, since nothing would change.
                        if (this.EventHubInfo != null && !this.EventHubInfo.HasExpired && info.CreatedUtc == this.EventHubInfo.CreatedUtc)
                        {
                            return;
                        }
                    }

                    // Uses the file's endpoint while it has not expired. Otherwise a new endpoint
                    // is fetched, saved over the file and cached.
                    if (info != null && !info.HasExpired)
                    {
                        this.EventHubInfo = info;
                    }
                    else
                    {
                        // The fetch needs the device profile. Without one, EventHubInfo is left as
                        // it was, which may be null or expired.
                        if (_profile != null)
                        {
                            info = MessageHelper.GetEventHubEndpoint(Configuration, _profile);
                            FileHelper.SaveEndPointDataFile(endpointFile, info);
                            this.EventHubInfo = info;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Send event data to server, if unable to send return error message
        /// </summary>
        /// <param name="eventJson"></param>
        /// <param name="traceData"></param>
        /// <returns></returns>
        private EventResult SendEvent(string eventJson, Dictionary<string, string> traceData)
        {
            // Each step sets methodName first, so a failure is logged against the step that threw.
            string methodName = string.Empty;
            EventResult eventResult = new EventResult();

            try
            {
                methodName = "Load Shutdown Policy";
                // An unexpired shutdown policy stops the send before any profile or endpoint work.
                // The exception is handled by the catch clauses below, so the event fails and its
                // caller queues it.
                ServicePolicyHelper.LoadShutdownPolicy(Configuration.FolderPath);
                if (ServicePolicyHelper._shutdownPolicy != null && !ServicePolicyHelper._shutdownPolicy.HasExpired)
                {
                    throw new ServiceDisabledException(ServicePolicyHelper._shutdownPolicy.ServiceStatusCode, ServicePolicyHelper._shutdownPolicy.ServiceStatusMessage);
                }

                methodName = "Load profiles";
                // Profiles load only when one of them is missing. This must come before the
                // endpoint step, because fetching an endpoint needs _profile.
                if (_profile == null || _applicationProfile == null)
                {
                    LoadProfiles(SettingHelper.GetFolderPath(Configuration.FolderPath));
                }

                methodName = "Get Eventhub endpoint";
                // Refreshes the endpoint only when none is cached or the cached one has expired.
                if (this.EventHubInfo == null || this.EventHubInfo.HasExpired)
                {
                    LoadEndPointInfo(SettingHelper.GetFolderPath(Configuration.FolderPath));
                }

                methodName = "Build Eventhub message";

                // Combines the event JSON with the device and application profiles. A fresh
                // DecryptionHelper wraps the current callback, which may be null after Clear.
                string registrationMessage = MessageHelper.BuildMessage(eventJson, _profile.Device, _applicationProfile, new DecryptionHelper(_decryptionCallback));

                methodName = "Send Event";
                // The helper's result replaces the default result created above.
                eventResult = MessageHelper.SendEvent(Configuration, this.EventHubInfo, registrationMessage, traceData);
            }
            catch (FolderPathException folderPathException)
            {
                // Folder, service policy and proxy failures are logged and also raised to
                // ExceptionEvent subscribers. All of them end in Success false with the exception
                // attached.
                SDKLogger.Error(traceData, methodName, folderPathException);
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(folderPathException));
                eventResult.Success = false;
                eventResult.Exception = folderPathException;
            }
            catch (ServicePolicyException servicePolicyException)
            {
                SDKLogger.Error(traceData, methodName, servicePolicyException);
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(servicePolicyException));
                eventResult.Success = false;
                eventResult.Exception = servicePolicyException;
            }
            catch (ProxySettingException psx)
            {
                SDKLogger.Error(traceData, methodName, psx);
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(psx));
                eventResult.Success = false;
                eventResult.Exception = psx;
            }
            catch (Exception ex)
            {
                // Any other exception is only logged. SendEvent itself reports failure through the
                // result rather than by throwing.
                SDKLogger.Error(traceData, methodName, ex);
                eventResult.Success = false;
                eventResult.Exception = ex;
            }

            return eventResult;
        }

        /// <summary>
        /// Queue Software Predefined events
        /// </summary>
        /// <param name="eventType">Type of software event</param>
        /// <returns>Queue status</returns>
        private EventResult QueueSoftwarePredefinedEvent(SoftwareEventType eventType)
        {
            // The queue methods share one pattern: a trace dictionary with a new CorrelationId and
            // SentType RealTime, build the JSON, send it, copy the EUID, mark the result RealTime,
            // and on failure hand the JSON to the offline queue. A queued event still returns
            // Success false.
            EventResult eventResult = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();
            try
            {
                // A build error skips both sending and queueing, because no JSON exists, and is
                // caught below.
                string eventJson = BuildSoftwarePredefinedEvent(eventType, traceData);
                eventResult = SendEvent(eventJson, traceData);

                TryGetEUID(traceData, eventResult);
                eventResult.SentType = EventSentType.RealTime;

                if (eventResult != null && !eventResult.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Error(traceData, "Failed to send event. Queued for offline processing");
                }
            }
            catch (Exception ex)
            {
                // Also catches a failure inside QueueEvent. In that case the send result is kept
                // but its Exception is replaced by the queueing exception.
                eventResult.Success = false;
                eventResult.Exception = ex;
            }

            return eventResult;
        }

        /// <summary>
        /// Queue Custom event with only counter flag value
        /// </summary>
        /// <param name="eventTag">Counter event tag</param>
        /// <returns>Queue status</returns>
        private EventResult QueueCounterTagEvent(string eventTag)
        {
            EventResult eventResult = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();
            // There is no try block here: a build exception propagates to LogEvent, or to the
            // async wrapper, which catches it.
            string eventJson = BuildCounterTagEvent(eventTag, traceData);

            // Built JSON that fails validation is neither sent nor queued. The result carries an
            // ArgumentException wrapping a JsonException.
            if (Utility.ValidateJson(eventJson))
            {
                eventResult = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, eventResult);
                eventResult.SentType = EventSentType.RealTime;

                if (eventResult != null && !eventResult.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Error(traceData, "Failed to send event. Queued for offline processing");
                }
            }
            else
            {
                eventResult.Success = false;
                eventResult.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }

            return eventResult;
        }

        /// <summary>
        /// Queue custom events
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">Event value</param>
        /// <returns>Queue status</returns>
        private EventResult QueueMetricEvent(string eventTag, string eventValue, bool isEncryptionSupported = false)
        {
            // Stays empty when the value is null or whitespace, so the callback is never called on
            // blank input.
            string eventValueLocal = string.Empty;
            EventResult eventResult = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();
            if (!string.IsNullOrWhiteSpace(eventValue))
            {
                // The callback's output is used only to validate inputs. BuildMetricEvent below
                // still receives the original eventValue. For "abc" with a callback, the
                // callback's output for "abc" is validated, but "abc" goes into the event.
                eventValueLocal = _decryptionCallback != null && isEncryptionSupported ? _decryptionCallback(eventValue) : eventValue;
            }

            // Validates the tag and the processed value. On failure nothing is sent or queued.
            if (MessageHelper.ValidateJsonInputs(new string[] { eventTag, eventValueLocal }))
            {
                string eventJson = BuildMetricEvent(eventTag, eventValue, traceData, isEncryptionSupported);
                eventResult = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, eventResult);
                eventResult.SentType = EventSentType.RealTime;

                if (eventResult != null && !eventResult.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Error(traceData, "Failed to send event. Queued for offline processing");
                }
            }
            else
            {
                eventResult.Success = false;
                eventResult.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }
            return eventResult;
        }

        /// <summary>
        /// Queue complex custom events
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">Event value</param>
        /// <returns>Queue status</returns>
        private EventResult QueueComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue)
        {
            // Holds the tag followed by each key and its processed value. Two pairs give 2 * 2 + 1
            // = 5 slots: tag, k1, v1, k2, v2.
            string[] inputs = new string[(eventValue.Count * 2) + 1];
            inputs[0] = eventTag;
            int index = 1;

            EventResult eventResult = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();

            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();
            foreach (var data in eventValue)
            {
                string value = string.Empty;
                inputs[index] = data.Key;
                index++;

                if (!string.IsNullOrWhiteSpace(data.Value))
                {
                    // Applies the callback to every non-blank value, with no per-call flag,
                    // matching the encryption flag BuildComplexEvent always passes.
                    value = _decryptionCallback != null ? _decryptionCallback(data.Value) : data.Value;
                }

                // Blank values are stored as empty strings, so every pair still fills two slots.
                inputs[index] = value;
                index++;
            }

            if (MessageHelper.ValidateJsonInputs(inputs))
            {
                // The original list, not the processed values, is passed to the builder. Its key
                // checks run only after validation succeeds.
                string eventJson = BuildComplexEvent(eventTag, eventValue, traceData);
                eventResult = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, eventResult);
                eventResult.SentType = EventSentType.RealTime;

                if (eventResult != null && !eventResult.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Error(traceData, "Failed to send event. Queued for offline processing");
                }
            }
            else
            {
                eventResult.Success = false;
                eventResult.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }
            return eventResult;
        }

        /// <summary>
        /// Re-raises the listener's exception events with this client as the sender instead of the
        /// listener.
        /// </summary>
        private void ExceptionReached(object sender, ExceptionReachedEventArgs e)
        {
            ExceptionEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Build JSON for Hardware Predefined events
        /// </summary>
        /// <param name="eventType">Type of hardware event</param>
        /// <returns>JSON data of the event</returns>
        private static string BuildHardwarePredefinedEvent(HardwareEventType eventType, byte[] eventDataCompresseBytes)
        {
            // Only DdvAlert and DdvSummaryDaily are accepted; any other type throws before
            // building.
            if (eventType != HardwareEventType.DdvAlert && eventType != HardwareEventType.DdvSummaryDaily)
            {
                throw new ArgumentException("This type of hardware event is not supported", nameof(eventType));
            }

            string methodName = string.Empty;

            try
            {
                methodName = "Get Event profile";
                HardwareDdvEvent eventContext = new HardwareDdvEvent(eventType, eventDataCompresseBytes);
                methodName = "Get the event JSON";
                return eventContext.GetEventJson();
            }
            catch (Exception ex)
            {
                // No trace data is available here, so the error is logged with the step name only.
                SDKLogger.Error(methodName, ex);
                throw;
            }
        }

        /// <summary>
        /// Queue DDV events
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="eventDataCompressedBytes"></param>
        /// <returns></returns>
        private EventResult QueueDdvEvent(HardwareEventType eventType, byte[] eventDataCompressedBytes)
        {
            // Unlike the other queue methods, this has no validation and no catch: exceptions
            // reach the DDV wrappers, which turn them into failed results.
            EventResult eventResult = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();
            string eventJson = BuildHardwarePredefinedEvent(eventType, eventDataCompressedBytes);
            eventResult = SendEvent(eventJson, traceData);
            // BuildHardwarePredefinedEvent writes no EUID into traceData, so the result gets one
            // only if the send step adds it.
            TryGetEUID(traceData, eventResult);
            eventResult.SentType = EventSentType.RealTime;

            if (eventResult != null && !eventResult.Success)
            {
                QueueEvent(eventJson);
                SDKLogger.Error(traceData, "Failed to send event. Queued for offline processing");
            }

            return eventResult;
        }

        /// <summary>
        /// Get compressed xml content
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private byte[] GetCompressedXmlContent(string filePath)
        {
            return MessageHelper.CompressXmlFile(filePath);
        }

        /// <summary>
        /// Log DDV events
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private EventResult LogDdvEvent(HardwareEventType eventType, string filePath)
        {
            // A null result from compression returns a failed result with a message; nothing is
            // sent or queued.
            byte[] eventDataCompressedBytes = GetCompressedXmlContent(filePath);
            if (eventDataCompressedBytes != null)
            {
                return QueueDdvEvent(eventType, eventDataCompressedBytes);
            }
            else
            {
                return new EventResult() { SentType = EventSentType.RealTime, Success = false, Message = "File content is empty" };
            }
        }

        /// <summary>
        /// Copies the EUID only when the build step recorded one, and otherwise leaves result.EUID
        /// unchanged.
        /// </summary>
        private void TryGetEUID(Dictionary<string, string> traceData, EventResult result)
        {
            if (traceData != null && traceData.ContainsKey("EUID") && result != null)
            {
                result.EUID = traceData["EUID"];
            }
        }
    }
}
