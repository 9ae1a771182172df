/*
 * Schedules and runs the guidance check for this machine as a plugin task. The constructor sets a
 * polling interval of 30 minutes, or 7 days once OOBE completed more than an hour ago, and
 * ExecuteTask makes the same switch later. ShouldRun decides whether a run is due from registry
 * flags, the last run time, applications still predownloading and the days since OOBE. ExecuteTask
 * resolves the service tag and locale, polls through a new GuidanceManager when the internet is
 * reachable, then records completion and clears the force flag.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Core.ServerValidation;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI;
using Torritix.D3.WinSvc.Plugins.SAPlugin.Repository;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin
{
    public sealed class SAPluginTask : PluginTask
    {
        /// <summary>
        /// The field is also marked for MEF import with recomposition allowed, so the container may
        /// replace the value the constructor stored. GuidanceManager receives whatever value the
        /// field holds when ExecuteTask runs.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;
        private readonly IGuidanceAPIConnection _guidanceAPIConnection;
        private readonly IGuidanceAPI _guidanceAPI;
        private readonly IRepositoryUpdate _repositoryUpdate;
        private readonly IServiceTagHelper _serviceTagHelper;
        private readonly IRegistryHelper _registryHelper;
        private readonly INetworkInterfaceWrapper _networkInterfaceWrapper;
        private readonly INGAPluginNotification _ngaPluginNotification;
        private readonly IServerValidator _serverValidator;

        /// <summary>
        /// Number of days after OOBE to continue querying
        /// </summary>
        private const int GuidanceQueryDaysAfterOOBEDelta = 14;

        /// <summary>
        ///  Default Guidance Polling period in minutes
        /// </summary>
        private const int DefaultGuidancePollingPeriod = 30;

        /// <summary>
        /// Guidance Polling period in days after the number of days set to GuidanceQueryDaysAfterOOBEDelta is passed
        /// </summary>
        private const int ExtendedGuidancePollingPeriodInDays = 7;

        /// <summary>
        /// Lastest OOBE completion date
        /// </summary>
        private DateTime _utcOcd = DateTime.MinValue;

        /// <summary>
        /// An hour
        /// </summary>
        private readonly TimeSpan HourDeltaFromOOBE = new TimeSpan(1, 0, 0);

        /// <summary>
        /// The field is static, so every instance in the process shares it. It starts at MinValue,
        /// so the first ShouldRun never meets the 7-day wait. It is set from DateTime.Now, local
        /// time, and ShouldRun compares it against local time as well.
        /// </summary>
        private static DateTime _lastExecuteTime = DateTime.MinValue;

        [ImportingConstructor]
        public SAPluginTask(
            IClientDataRepository repository, IWin32Logging logger,
            IPlatinumEventSender platinumEventSender,
            IGuidanceAPIConnection guidanceAPIConnection,
            IGuidanceAPI guidanceAPI, IRepositoryUpdate repositoryUpdate, IServiceTagHelper serviceTagHelper,
            IRegistryHelper registryHelper,
            INetworkInterfaceWrapper networkInterfaceWrapper, INGAPluginNotification ngaPluginNotificatioin, IServerValidator serverValidator) : base(repository, logger)
        {
            _platinumEventSender = platinumEventSender;
            _guidanceAPIConnection = guidanceAPIConnection;
            _guidanceAPI = guidanceAPI;
            _repositoryUpdate = repositoryUpdate;
            _serviceTagHelper = serviceTagHelper;
            _registryHelper = registryHelper;
            _networkInterfaceWrapper = networkInterfaceWrapper;
            _ngaPluginNotification = ngaPluginNotificatioin;
            _serverValidator = serverValidator;
            DefaultConfiguration.MessageTemplate = MessageTemplate.Guidance;
            // ExecutingInterval is in minutes: TimeSpan.FromMinutes(30).TotalMinutes is 30, and
            // the 7-day value below is 7 × 24 × 60 = 10080.
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromMinutes(DefaultGuidancePollingPeriod).TotalMinutes;
            _utcOcd = _registryHelper.GetOobeCompleteDateInUtc();

            // A MinValue date is treated as unknown: the 30-minute default stays, and ShouldRun
            // tries to read the date again. For example, OOBE 3 hours ago gives 3h > 1h, so the
            // interval is 10080; OOBE 20 minutes ago keeps 30.
            if (_utcOcd != DateTime.MinValue && DateTime.UtcNow - _utcOcd > HourDeltaFromOOBE)
            {
                DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(ExtendedGuidancePollingPeriodInDays).TotalMinutes;
            }

            DefaultConfiguration.MinimumMessageSyncInterval = null;
        }

        /// <summary>
        /// Gather guidance only if it is a new system.
        /// </summary>
        public override async Task<Outcome> ShouldRun()
        {
            // Reads the OOBE date again if it was unknown at construction.
            if (_utcOcd == DateTime.MinValue)
            {
                _utcOcd = _registryHelper.GetOobeCompleteDateInUtc();
            }

            // A flag counts as set only when its registry value equals 1; a missing value defaults
            // to 0.
            bool forceGuidanceCheck = _registryHelper.GetSetting(RegistrySettings.SWAForceEntitlementCheck, 0) == 1;
            bool guidanceCheckComplete = _registryHelper.GetSetting(RegistrySettings.SWAGuidanceCheckComplete, 0) == 1;

            // A forced check runs no matter what the other conditions say. When the check is not
            // forced but is already complete, shouldRun stays false, so after one complete check
            // the task stops until the force flag is set.
            bool shouldRun = forceGuidanceCheck;
            if (!forceGuidanceCheck && !guidanceCheckComplete)
            {
                shouldRun = true; //Start assuming we will run
                //Polling period is extended and the last query was less than that period ago, don't run
                if (TimeSpan.FromDays(ExtendedGuidancePollingPeriodInDays).TotalMinutes == DefaultConfiguration.ExecutingInterval &&
                    DateTime.Now - _lastExecuteTime < TimeSpan.FromDays(ExtendedGuidancePollingPeriodInDays))
                {
                    // This only applies after the interval has become 10080 minutes. For example,
                    // a last run 3 days ago gives 3 days < 7 days, so the run is skipped; while
                    // the interval is 30 minutes this test never matches.
                    Logger.Debug(new LogMessage()
                    {
                        CmpName = LocalSettings.SAPluginInfo,
                        ErrCode = "GDNPGN-108",
                        ErrId = Guid.NewGuid().ToString(),
                        Message = $"Ignoring query event because it has been longer than {HourDeltaFromOOBE.TotalHours} hour(s) since the last query, " +
                                  $"the last query was at {_lastExecuteTime} and the query retry is set to only every {ExtendedGuidancePollingPeriodInDays} days",
                        MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                    });

                    shouldRun = false;
                }

                if (shouldRun)
                {

                    // Any client application still in Predownloading status blocks the run.
                    if ((await Repository.SelectAsync<ClientApplication>().ConfigureAwait(false)).Where(a => a.ApplicationStatus == ClientApplicationStatus.Predownloading).Count() == 0)
                    {
                        //Check how long the system has been out of OOBE ... if longer than the limit in days, do not run
                        TimeSpan OOBEDeltaDaysLimit = new TimeSpan(GuidanceQueryDaysAfterOOBEDelta, 0, 0, 0);
                        // While the OOBE date is unknown, UtcNow minus MinValue spans thousands of
                        // years, so the limit is exceeded and the run is skipped. The comparison
                        // is strict: OOBE 10 days ago runs, exactly 14 days still runs, and 15
                        // days is skipped.
                        TimeSpan currentOOBEDelta = DateTime.UtcNow - _utcOcd;
                        if (OOBEDeltaDaysLimit < currentOOBEDelta)
                        {
                            Logger.Info(
                                new LogMessage
                                {
                                    CmpName = LocalSettings.SAPluginInfo,
                                    ErrCode = "GDNPGN-104",
                                    ErrId = Guid.NewGuid().ToString(),
                                    Message = $"System exited out of OOBE on {_utcOcd.ToLocalTime()} which was {currentOOBEDelta.TotalDays} days ago and " +
                                              $"that is more than the limit of {OOBEDeltaDaysLimit.TotalDays} days. Skipping polling for Guidance",
                                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                                });
                            shouldRun = false;
                        }

                    }
                    else
                    {

                        // Unlike the other skip reasons, this one is not logged.
                        shouldRun = false;
                    }

                }

            }

            // A skip is reported as Outcome.Fail.
            return shouldRun ? Outcome.Pass : Outcome.Fail;

        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // The current interval is compared with the 30-minute default, so once the interval is
            // 10080 this test is false. With an unknown OOBE date the elapsed time is huge, so the
            // switch also happens.
            if (DefaultGuidancePollingPeriod == DefaultConfiguration.ExecutingInterval && DateTime.UtcNow - _utcOcd > HourDeltaFromOOBE)
            {
                //System exited out of OOBE more than an hour ago - change the polling period to extended time period in days
                DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(ExtendedGuidancePollingPeriodInDays).TotalMinutes;
                Logger.Info(
                    new LogMessage
                    {
                        CmpName = LocalSettings.SAPluginInfo,
                        ErrCode = "GDNPGN-105",
                        ErrId = Guid.NewGuid().ToString(),
                        Message = $"System exited out of OOBE on {_utcOcd.ToLocalTime()} and is more than {HourDeltaFromOOBE.TotalMinutes} minutes ago. " +
                                  $"Changing polling period for Guidance to {ExtendedGuidancePollingPeriodInDays} days.",
                        MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                    });
            }

            // The time is stamped before the poll, so a skipped or failed poll still starts the
            // 7-day wait that ShouldRun applies.
            _lastExecuteTime = DateTime.Now;
            // The result starts as Fail. It stays Fail when there is no internet or when the poll
            // throws, because the assignment below is skipped in both cases.
            RulesetResult result = new RulesetResult() { Outcome = Outcome.Fail };

            string serviceTag; 
            string locale;
            // A context must supply both ServiceTag and Locale as strings. A missing key or a
            // value of another type throws here, outside the try, so the exception reaches the
            // caller without being logged.
            if (context != null)
            {
                serviceTag = (string)context.Parameters["ServiceTag"];
                locale = (string)context.Parameters["Locale"];
            }
            else
            {
                serviceTag = _serviceTagHelper.GetServiceTag();
                // Without a context, the tag comes from the service tag helper and the locale is
                // the current thread's culture name, for example en-US.
                locale = Thread.CurrentThread.CurrentCulture.Name;
            }

            try
            {
                if (_networkInterfaceWrapper.IsInternetAvailable())
                {
                    // A new manager is built for each run, so its constructor creates the API
                    // connection again every time.
                    GuidanceManager guidanceManager = new GuidanceManager(Logger, _guidanceAPIConnection,
                        _guidanceAPI, _repositoryUpdate, _registryHelper, _platinumEventSender, _ngaPluginNotification, _serverValidator)
                    {ServiceTag = serviceTag, Locale = locale};
                    result = await guidanceManager.PollForGuidance();
                    // A poll skipped because another was in progress fetched nothing, so the check
                    // is not marked complete then.
                    if (result.Outcome == Outcome.Pass)
                    {
                        _registryHelper.SaveSetting(RegistrySettings.SWAGuidanceCheckComplete, 1);
                    }

                    // If forceEntitlementCheck set at first, delete it now
                    if (_registryHelper.GetSetting(RegistrySettings.SWAForceEntitlementCheck, 0) == 1)
                    {
                        // The force flag is cleared after any poll that returns, including a
                        // PluginDidntRun result. When PollForGuidance throws, this line is
                        // skipped, so the next ShouldRun is still forced.
                        _registryHelper.DeleteSetting(RegistrySettings.SWAForceEntitlementCheck);
                    }
                }
                else
                {
                    // Nothing is marked complete here, so ShouldRun still allows a later attempt.
                    Logger.Debug(new LogMessage{
                        CmpName = LocalSettings.SAPluginError,
                        ErrCode = "GDNPGN-110",
                        ErrId = Guid.NewGuid().ToString(),
                        Message = "This machine is not connected to the internet. Skipping Guidance Polling.",
                        MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by GuidanceManager end up here. They are logged and not
                // rethrown, so the task returns the Fail result.
                Logger.Error(
                          new LogMessage
                          {
                              CmpName = LocalSettings.SAPluginError,
                              ErrCode = "GDNPGN-103",
                              ErrId = Guid.NewGuid().ToString(),
                              ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                              Message = "Error polling for Guidance",
                              MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                          });
            }

            // Task.FromResult(result).Result just yields result itself.
            return Task.FromResult(result).Result;
        }
    }
}
