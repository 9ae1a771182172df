/*
 * Wraps one process-wide QueueMessageClient that sends heartbeats, pings and tagged events, and
 * rebuilds it when its proxy settings fail. The constructor resolves the logged-in user, builds a
 * per-instance configuration with a per-user folder and the latest application version, and calls
 * InitClient. InitClient creates the shared static client under a lock only when none exists or a
 * restart is pending, applying the current system proxy first. The client's ExceptionEvent feeds
 * ClientExceptionEvent, which on proxy errors tears the client down through ReStartPlatinum. It
 * then restarts the schedule at once or arms a one-shot Quartz job that later calls the static
 * StartPlatinum.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using Torritix.D3.Core;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;
using Quartz.Impl;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    /// <summary>
    /// All instances share the static client, scheduler, user name, restart flag and schedule flag,
    /// so work done through one instance affects every other; only the configuration and proxy
    /// belong to each instance.
    /// </summary>
    public class Platinum : IPlatinum
    {
        /// <summary>
        /// Last proxy found by IsProxyEnabled; UpdateConfig copies it into the configuration only
        /// when that call has just returned true.
        /// </summary>
        private IWebProxy _proxy;
        /// <summary>
        /// Guards creation of the shared client in InitClient; ReStartPlatinum assigns a new object
        /// here before rebuilding.
        /// </summary>
        private static object _instanceLock = new object();
        /// <summary>
        /// Quartz scheduler that runs the delayed RestartJob; ClientExceptionEvent creates it when
        /// it is null or shut down, and StartPlatinum shuts it down after the job fires.
        /// </summary>
        private static IScheduler _scheduler = null;
        /// <summary>
        /// User name captured by the last constructor call that found a logged-in user; it stays
        /// empty if none did, and IsUserChanged compares against it.
        /// </summary>
        private static string _currentUser = string.Empty;
        /// <summary>
        /// Set by ReStartPlatinum so the next InitClient builds a client and keeps the previous
        /// ShouldStartScheduler value; InitClient clears it once a client is built.
        /// </summary>
        private static bool _isRestart = false;
        /// <summary>
        /// Null when the constructor found no logged-in user, which turns every InitClient call on
        /// this instance into a no-op.
        /// </summary>
        private readonly MessageClientConfiguration _config;

        #region Constructors

        /// <summary>
        /// The constructor also assigns both imports directly, so they are set even when the object
        /// is created with new by the factory rather than by composition.
        /// </summary>
        [Import(AllowRecomposition = true)]
        protected IClientDataRepository Repository { get; set; }

        [Import(AllowRecomposition = true)]
        protected IWin32Logging Logger { get; set; }

        private        static bool                ShouldStartScheduler;
        private static QueueMessageClient _client;
        /// <summary>
        /// Returns the shared static client, so every instance gives the same object, or null after
        /// Quit or before the first successful InitClient.
        /// </summary>
        public       QueueMessageClient Client =>_client;

        /// <summary>
        /// shouldStartPlatinum decides whether a newly created client starts its schedule; it has
        /// no effect when a shared client already exists, because InitClient then builds nothing.
        /// </summary>
        public Platinum(IClientDataRepository repository, IWin32Logging logger, bool shouldStartPlatinum = false)
        {
            Logger = logger;
            Repository = repository;

            string currentUser = PluginConfiguration.GetCurrentUserName();

            // With no logged-in user, _config stays null and no client is built; InitClient on this
            // instance then builds none either.
            if (string.IsNullOrEmpty(currentUser))
            {
                return;
            }

            _currentUser = currentUser;

            string folderPath = $"{Properties.Settings.Default.PlatinumFolderPath}{currentUser}/";
            // Uses the Version of the Application row with the highest Id; Last throws
            // InvalidOperationException when there are no rows, so the repository must hold at
            // least one Application.
            string version     = Repository.Select<Application>().OrderBy(x => x.Id).Last().Version;

            // Writes the current settings, including this user's folder path, into app.config
            // before the client is created.
            PluginConfiguration.UpdateConfiguration();

            Logger?.Debug(new LogMessage { Message = $"PlatinumFolderPath: {folderPath}", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });

            // The SDK log records every level and keeps up to 5 files of 5,000,000 bytes each.
            _config = new MessageClientConfiguration
                      {
                          ApiKey            = Properties.Settings.Default.ProdPlaWebSvcApiKey,
                          WebSvcEndPoint    = Properties.Settings.Default.ProdPlaWebSvcEndPoint,
                          SecretKey         = Properties.Settings.Default.ProdPlaWebSvcSecretKey,
                          ApplicationVersion = version,
                          Timeout           = 600,
                          FolderPath        = folderPath,
                          SDKLogConfig = new SDKLogConfiguration
                                         {
                                             FileSizeLimitInBytes      = 5000000,
                                             LogLevel                  = SDKLogLevel.All,
                                             RetainedFileCountLimit = 5
                                         }
                      };

                      ImpersonationHelper.RunImpersonated(() =>
                      {
                          InitClient(shouldStartPlatinum);
                      }, nameof(InitClient));
                  }

        /// <summary>
        /// Double-checked creation: the outer test skips the lock when a client already exists, and
        /// the inner test stops a second waiting thread from building another one. The send methods
        /// call it with no argument, so a client rebuilt there does not start its schedule, and
        /// ShouldStartScheduler becomes false unless a restart is pending.
        /// </summary>
        private void InitClient(bool shouldStartPlatinum = false)
        {
            try
            {
                if ((_client == null || _isRestart) && _config != null)
                {
                    lock (_instanceLock)
                    {
                        if (_client == null || _isRestart)
                        {
                            // Refreshes UserProxy from the current system proxy so the new client
                            // is created with it.
                            UpdateConfig();

                            _client = QueueMessageClient.GetInstance(_config, null);

                            // The handler is bound to this instance, whose _config is non-null, so
                            // the UpdateConfig calls inside the handler have a configuration to
                            // change.
                            _client.ExceptionEvent += ClientExceptionEvent;

                            if (shouldStartPlatinum)
                            {
                                _client.ScheduleStart();
                            }

                            // Records whether this client runs with its schedule (a restart keeps the
                            // flag of the client it replaces); the proxy-failure handler only arms
                            // the delayed restart, or starts the schedule again, when it does.
                            ShouldStartScheduler = shouldStartPlatinum || (_isRestart && ShouldStartScheduler);
                            _isRestart           = false;
                        }
                    }
                }
            }
            catch (ArgumentException e)
            {
                // Configuration errors are logged as PT-450 and not rethrown, so the caller
                // carries on without a new client; any other failure is logged as PT-451 and
                // rethrown.
                Logger?.Error(new LogMessage
                              {
                                  CmpName              = LocalSettings.PlatinumError,
                                  ErrCode              = "PT-450",
                                  ErrId                = Guid.NewGuid().ToString(),
                                  Message              = "Invalid Platinum configuration",
                                  ExceptionList        = e.GetInnerExceptionMessages().ToList(),
                                  MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                              });
            }
            catch (Exception exception)
            {
                Logger?.Error(new LogMessage
                              {
                                  CmpName              = LocalSettings.PlatinumError,
                                  ErrCode              = "PT-451",
                                  ErrId                = Guid.NewGuid().ToString(),
                                  Message              = "Failed to Initialize Platinum",
                                  ExceptionList        = exception.GetInnerExceptionMessages().ToList(),
                                  MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                              });
                throw;
            }
        }

        /// <summary>
        /// Routes client failures by exception type: folder-path errors are only logged, proxy
        /// errors rebuild the client, and anything unmatched falls through to the PT-454 log at the
        /// end.
        /// </summary>
        private void ClientExceptionEvent(object sender, ExceptionReachedEventArgs e)
        {
            // Exact type matches are used (except for the SchedulerException below, which Quartz
            // may hand over as a subclass), so subclasses of these exception types fall through to
            // the generic PT-454 log.
            if (e.ExceptionDetails.GetType() == typeof(FolderPathException))
            {
                Logger?.Error(new LogMessage
                              {
                                  CmpName              = LocalSettings.PlatinumError,
                                  ErrCode              = "PT-452",
                                  ErrId                = Guid.NewGuid().ToString(),
                                  Message              = "App config does not contain PlatinumFolderPath setting",
                                  ExceptionList        = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                                  MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                              });
                return;
            }

            if (e.ExceptionDetails.GetType() == typeof(JobExecutionException))
            {
                if (e.ExceptionDetails.InnerException is SchedulerException)
                {
                    // Only a ProxySettingException nested as JobExecutionException, then
                    // SchedulerException (or Quartz's JobExecutionProcessException), then the proxy
                    // error takes this path; other job failures are logged as PT-454.
                    if (e.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(ProxySettingException))
                    {
                        // Re-reads the system proxy; InitClient calls UpdateConfig again during
                        // the restart, so the new client uses whatever proxy is current then.
                        UpdateConfig();
                        Logger?.Error(new LogMessage
                                      {
                                          CmpName              = LocalSettings.PlatinumError,
                                          ErrCode              = "PT-453",
                                          ErrId                = Guid.NewGuid().ToString(),
                                          Message              = "Proxy configuration is incorrect. Reset proxy configuration",
                                          ExceptionList        = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                                          MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                        });
                        // The rebuilt client's schedule is not started here; it stays stopped
                        // until the job below calls StartPlatinum.
                        ReStartPlatinum();

                        // An existing scheduler that is not shut down is left as it is, and no
                        // further job is added.
                        if (ShouldStartScheduler && (_scheduler == null || _scheduler.IsShutdown))
                        {
                            DateTimeOffset triggerTime = new DateTimeOffset(DateTime.Now.AddMinutes(Convert.ToDouble(AppConfigurationHelper.GetAppSetting("PlatinumRestartDelay"))));

                            // A dedicated one-thread scheduler with its own instance name, used
                            // only for the restart job.
                            StdSchedulerFactory factory = new StdSchedulerFactory(
                                new              NameValueCollection
                                                 {
                                                     { "quartz.threadPool.threadCount", "1" },
                                                     { "quartz.scheduler.instanceName", "D3PlatinumResetScheduler" }
                                                 });

                            _scheduler = factory.GetScheduler().Result;

                            IJobDetail jobDetail = JobBuilder.Create<RestartJob>()
                                                             .WithIdentity("restartplatinumjob", "plajobs")
                                                             .Build();

                            // Fires once at triggerTime; if that time is missed, the misfire
                            // instruction makes it fire as soon as the scheduler can.
                            ITrigger trigger = TriggerBuilder.Create()
                                                             .WithIdentity("restartplatinumtrigger", "plajobs")
                                                             .StartAt(triggerTime)
                                                             .WithSimpleSchedule(x => x.WithMisfireHandlingInstructionFireNow())
                                                             .Build();

                            _scheduler.ScheduleJob(jobDetail, trigger);
                            // When the trigger fires, RestartJob starts the client's schedule and
                            // shuts this scheduler down.
                            _scheduler.Start();
                        }
                        return;
                    }
                }
            }
            else if (e.ExceptionDetails.GetType() == typeof(ProxySettingException))
            {
                // A proxy error raised directly, not through a job, rebuilds the client without
                // logging and, if it ran its schedule, restarts that schedule at once instead of
                // after the delay.
                UpdateConfig();
                ReStartPlatinum();
                if (ShouldStartScheduler)
                {
                    _client?.ScheduleStart();
                }
                return;
            }

            // Unmatched exceptions, including job failures without the nested proxy error, are
            // logged with the full exception text as the message.
            Logger?.Error(new LogMessage
                          {
                              CmpName              = LocalSettings.PlatinumError,
                              ErrCode              = "PT-454",
                              ErrId                = Guid.NewGuid().ToString(),
                              Message              = $"{e.ExceptionDetails}",
                              ExceptionList        = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                              MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                          });
        }

        /// <summary>
        /// Clears UserProxy when no system proxy is found, so a proxy set earlier does not stay on
        /// the config.
        /// </summary>
        private void UpdateConfig()
        {
            // IsProxyEnabled also refreshes _proxy, so the value copied below is the proxy it has
            // just found.
            if (IsProxyEnabled())
            {
                Logger?.Debug(new LogMessage { Message = "Enabling proxy for Platinum", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                var proxySettings = new ProxySettings
                                    {
                                        Proxy = _proxy
                                    };

                _config.UserProxy = proxySettings;
            }
            else
            {
                _config.UserProxy = null;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Each send method runs impersonated and first calls InitClient, which rebuilds the shared
        /// client if Quit cleared it; the ?. covers an instance with no configuration, where no
        /// client is built.
        /// </summary>
        public void HeartBeat()
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.HeartbeatAsync();
            }, nameof(HeartBeat));
        }

        public void OneTimePing()
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.OneTimePingAsync();
            }, nameof(OneTimePing));
        }

        /// <summary>
        /// The three LogEvent overloads differ only in payload: a tag alone, a tag with one value,
        /// or a tag with key/value metadata.
        /// </summary>
        public void LogEvent(string eventTag)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag);
            }, "LogPlatinumEvent");
        }

        public void LogEvent(string eventTag, string eventValue)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag, eventValue);
            }, "LogPlatinumEvent");
        }

        public void LogEvent(string eventTag, List<KeyValuePair<string, string>> metadataValuePairs)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag, metadataValuePairs);
            }, "LogPlatinumEvent");
        }

        /// <summary>
        /// Order matters: Quit first disposes and clears the current client, then _isRestart makes
        /// InitClient build a new one and carry over ShouldStartScheduler, even though it is called
        /// here without shouldStartPlatinum.
        /// </summary>
        public void ReStartPlatinum()
        {
            Quit();
            _isRestart   = true;
            _instanceLock = new object();
            InitClient();
        }

        /// <summary>
        /// We want to use this when we don't need platinum to ping or track events
        /// </summary>
        public void Quit()
        {
            // The schedule is stopped before the client is disposed, and the shared field is
            // cleared so a later InitClient creates a fresh client.
            ImpersonationHelper.RunImpersonated(() =>
            {
                if (_client != null)
                {
                    _client.ScheduleStop();
                    _client.Dispose();
                    _client = null;
                }
            }, "PlatinumQuit");
        }

        /// <summary>
        /// Asks the system proxy settings which proxy applies to a fixed telemetry address; if one
        /// is returned, it is stored in _proxy with default credentials and true is returned. No
        /// proxy, or any exception (logged as PT-455), gives false and leaves _proxy unchanged.
        /// </summary>
        private bool IsProxyEnabled()
        {
            Uri platinumProxy = null;

            try
            {
                string platinumDomain = "http://telemetry-updater.example/noauth/pingURL";
                platinumProxy = NetworkHelper.GetSystemProxy(platinumDomain);

                if (platinumProxy != null)
                {
                    Logger?.Debug(new LogMessage { Message = $"Proxy is enabled. proxyUri = {platinumProxy}", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                    _proxy = new WebProxy
                                        {
                            Address      = platinumProxy,
                            UseDefaultCredentials = true,
                            BypassProxyOnLocal    = false,
                            Credentials           = CredentialCache.DefaultCredentials
                                        };

                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger?.Error(new LogMessage
                              {
                                  CmpName              = LocalSettings.PlatinumError,
                                  ErrCode              = "PT-455",
                                  ErrId                = Guid.NewGuid().ToString(),
                                  Message              = exception.Message ?? "",
                                  ExceptionList        = exception.GetInnerExceptionMessages().ToList(),
                                  MethodBase = System.Reflection.MethodBase.GetCurrentMethod(),
                              });
            }

            return false;
        }

        #endregion

        /// <summary>
        /// This method is used for the restart for platinum only
        /// </summary>
        public static void StartPlatinum()
        {
            // Called by RestartJob: it starts the rebuilt client's schedule, then shuts down the
            // reset scheduler so the next proxy failure inside a job creates a new one.
            _client?.ScheduleStart();
            _scheduler.Shutdown();
        }

        /// <summary>
        /// Compares current logged in user to the user that was set during plugin start
        /// </summary>
        public bool IsUserChanged()
        {
            // If _currentUser is empty because no constructor found a user, any non-empty
            // logged-in user counts as a change.
            string currentUser = PluginConfiguration.GetCurrentUserName();
            return _currentUser != currentUser;
        }
    }
}
