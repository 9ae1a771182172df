/*
 * Requests guidance for one service tag and locale from a web API, then fetches it and stores it
 * through the repository updater. PollForGuidance is the entry point: a static flag lets only one
 * poll run at a time across all instances, and it hands off to GetGuidanceAndUpdateRepository.
 * That method first asks the service to prepare guidance, treating a Conflict response as already
 * requested, then waits a second, fetches the result, stores any records, sets the check-complete
 * registry value and sends the plugin registry notification. Each failure is logged and sent as a
 * GuidanceFailed telemetry event that shares one tracking id with the log entry, and is rethrown
 * except for Conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI;
using Torritix.D3.WinSvc.Plugins.SAPlugin.Repository;
using Newtonsoft.Json;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin
{
    /// <summary>
    /// ServiceTag and Locale must be set before PollForGuidance is called; both are passed to the
    /// API as they are, and Locale is also used when storing records.
    /// </summary>
    public class GuidanceManager
    {
        private readonly IWin32Logging _logger;
        private readonly IGuidanceAPIConnection _guidanceAPIConnection;
        private readonly IGuidanceAPI _guidanceAPI;
        private readonly IRepositoryUpdate _repositoryUpdate;
        private readonly IRegistryHelper _registryHelper;
        private readonly IPlatinumEventSender _platinumEventSender;
        private readonly INGAPluginNotification _ngaPluginNotification;
        private readonly IServerValidator _serverValidator;

        /// <summary>
        /// Flag to protect the poll for guidance routine from stepping on itself.
        /// </summary>
        private static int _pollingInProgress;

        public string ServiceTag { get; set; }
        public string Locale { get; set; }

        public GuidanceManager(IWin32Logging logger, IGuidanceAPIConnection guidanceAPIConnection,
            IGuidanceAPI guidanceAPI, IRepositoryUpdate repositoryUpdate,
            IRegistryHelper registryHelper, IPlatinumEventSender platinumEventSender, 
            INGAPluginNotification ngaPluginNotificatioin, IServerValidator serverValidator)
        {
            _logger = logger;
            _guidanceAPIConnection = guidanceAPIConnection;
            _guidanceAPI = guidanceAPI;
            _repositoryUpdate = repositoryUpdate;
            _registryHelper = registryHelper;
            _platinumEventSender = platinumEventSender;
            _ngaPluginNotification = ngaPluginNotificatioin;
            _serverValidator = serverValidator;

            // The connection is created first so that the BaseUrl and AuthToken copied onto the
            // API client are the values CreateConnection produced; the copy is taken once, here in
            // the constructor.
            _guidanceAPIConnection.CreateConnection();

            _guidanceAPI.BaseURL = _guidanceAPIConnection.BaseUrl;
            _guidanceAPI.AuthToken = _guidanceAPIConnection.AuthToken;
        }

        /// <summary>
        /// This routine will query the current Guidance for a system with a given ServiceTag to see if new Guidance exists.
        /// It will then request any Guidance available fromt he webserivce and update the local datbasae with it
        /// </summary>
        public async Task<RulesetResult> PollForGuidance()
        {
            // Pass is the default. It changes to PluginDidntRun only when another poll is running,
            // and to Fail only just before an exception is rethrown, so a caller that catches that
            // exception never receives the Fail result. The flag is static because SAPluginTask
            // builds a new manager for each run.
            RulesetResult result = new RulesetResult() { Outcome = Outcome.Pass };
            // If another poll is already running, this returns PluginDidntRun at once without
            // doing any work.
            if (Interlocked.Exchange(ref _pollingInProgress, 1) == 1)
            {
                // The flag is left at 1 here, because the poll that is already running clears it
                // in its own finally.
                result.Outcome = Outcome.PluginDidntRun;
                return Task.FromResult(result).Result;
            }
            // The finally resets the flag after success and after failure, so a poll that throws
            // does not block every later poll.
            try
            {
                _logger.Info(new LogMessage { Message = "SA Plugin Starting PollForGuidance", MethodBase = MethodBase.GetCurrentMethod() });
                await GetGuidanceAndUpdateRepository();
            }
            catch (Exception)
            {
                result.Outcome = Outcome.Fail;
                // A bare throw keeps the original stack trace, and the finally still runs before
                // the exception leaves.
                throw;
            }
            finally
            {
                _pollingInProgress = 0;
            }
            // Task.FromResult(result).Result just yields result itself.
            return Task.FromResult(result).Result;
        }

        /// <summary>
        /// Tags a telemetry context with the event name under WinSvcEventName and sends it. If the
        /// context or its Parameters is null, a fresh context holding only the name is sent
        /// instead, so nothing else from the passed context goes out. Otherwise the key is added or
        /// overwritten in the caller's own dictionary.
        /// </summary>
        private void SendEventTelemetryPlugin(string eventName, PluginContext context = null)
        {
            if (context?.Parameters == null)
            {
                context = new PluginContext()
                {
                    Parameters = new Dictionary<string, object>() { { "WinSvcEventName", eventName } }
                };
            }
            else
            {
                if (context.Parameters.ContainsKey("WinSvcEventName"))
                {
                    context.Parameters["WinSvcEventName"] = eventName;
                }
                else
                {
                    context.Parameters.Add("WinSvcEventName", eventName);
                }
            }

            _platinumEventSender.SendEventTelemetryPlugin(context);
        }

        /// <summary>
        /// Runs the request-then-fetch sequence. Catch blocks on one try are siblings, so a throw
        /// inside the WebException handler goes straight to the caller and is not caught and logged
        /// a second time by the general Exception handler.
        /// </summary>
        private async Task GetGuidanceAndUpdateRepository()
        {
            bool success = false;
            try
            {
              await   _guidanceAPI.RequestGuidance(ServiceTag, Locale);
                success = true;
            }
            catch (System.Net.WebException ex)
            {
                // A ProtocolError whose message starts with Conflict is taken to mean a request
                // for this service tag already exists. It is logged only at Debug level and is not
                // rethrown, so the fetch below still runs.
                if (ex.Status == System.Net.WebExceptionStatus.ProtocolError &&
                    ex.Message.StartsWith("Conflict"))
                {
                    success = true; // Next line will still try to get guidance, which exists already due to previous step
                    // This id goes into the log and into the telemetry event below, so the two
                    // records can be matched by tracking code.
                    string errorTrackingCode = Guid.NewGuid().ToString();
                    _logger.Debug(new LogMessage()
                    {
                        CmpName = LocalSettings.SAPluginError,
                        ErrCode = "GDNPGN-106",
                        ErrId = errorTrackingCode,
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "SAPlugin PollForGuidance: Conflict - Guidance Request Already Exists for this ServiceTag",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    var context = new PluginContext()
                    {
                        Parameters = new Dictionary<string, object>()
                        {
                            {"EventTrackingCode", errorTrackingCode},
                            {"ErrCode", "GDNPGN-106"},
                            {"ExceptionList", ex.GetInnerExceptionMessages().ToList()},
                            {"Message", "SAPlugin PollForGuidance: Conflict - Guidance Request Already Exists for this ServiceTag"},
                            {"MethodBase", MethodInfo.GetCurrentMethod()}
                        }
                    };
                    SendEventTelemetryPlugin("GuidanceFailed", context);
                }
                else
                {
                    // Any other WebException, such as a timeout or another HTTP status, is logged
                    // as an error under GDNPGN-111, sent as telemetry and rethrown.
                    string errorTrackingCode = Guid.NewGuid().ToString();
                    _logger.Error(new LogMessage()
                    {
                        CmpName = LocalSettings.SAPluginError,
                        ErrCode = "GDNPGN-111",
                        ErrId = errorTrackingCode,
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "SAPlugin PollForGuidance: Error requesting Guidance from web service.",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    var context = new PluginContext()
                    {
                        Parameters = new Dictionary<string, object>()
                        {
                            {"EventTrackingCode", errorTrackingCode},
                            {"ErrCode", "GDNPGN-111"},
                            {"ExceptionList", ex.GetInnerExceptionMessages().ToList()},
                            {"Message", "SAPlugin PollForGuidance: Error requesting Guidance from web service"},
                            {"MethodBase", MethodInfo.GetCurrentMethod()}
                        }
                    };
                    SendEventTelemetryPlugin("GuidanceFailed", context);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Failures that are not a WebException are logged under GDNPGN-101, sent as
                // telemetry and rethrown, so PollForGuidance sets Fail and its finally clears the
                // polling flag.
                string errorTrackingCode = Guid.NewGuid().ToString();
                _logger.Error(new LogMessage()
                {
                    CmpName = LocalSettings.SAPluginError,
                    ErrCode = "GDNPGN-101",
                    ErrId = errorTrackingCode,
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "SAPlugin PollForGuidance: Error requesting Guidance from web service.",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                var context = new PluginContext()
                {
                    Parameters = new Dictionary<string, object>()
                    {
                        {"EventTrackingCode", errorTrackingCode},
                        {"ErrCode", "GDNPGN-101"},
                        {"ExceptionList", ex.GetInnerExceptionMessages().ToList()},
                        {"Message", "SAPlugin PollForGuidance: Error requesting Guidance from web service"},
                        {"MethodBase", MethodInfo.GetCurrentMethod()}
                    }
                };
                SendEventTelemetryPlugin("GuidanceFailed", context);
                throw;
            }

            if (success) //No errors, sleep and request the available Guidance from the API
            {
                // Reached only after the request succeeded or returned Conflict, because every
                // other failure was rethrown above. The one-second delay is awaited, so no thread
                // is blocked while it runs.
                await Task.Delay(1000);

                try
                {
                    string jsonstring = await _guidanceAPI.GetRequestedGuidance(ServiceTag);

                    // The service may return an empty guidance string; if the string is null or empty don't process it.

                    if (!string.IsNullOrEmpty(jsonstring))
                    {
                        // The returned text is wrapped so that it becomes the guidanceInstances
                        // member GuidanceListJson is read from. For example, a returned array
                        // [a,b] becomes {"guidanceInstances":[a,b]}.
                        string newJsonstring = "{\"guidanceInstances\":" + jsonstring + "}";
                        GuidanceListJson guidanceList = JsonConvert.DeserializeObject<GuidanceListJson>(newJsonstring);
                       
                        // Records are stored with the same Locale that was sent with the request.
                        await _repositoryUpdate.AddNewRecords(guidanceList, Locale);
                    }
                    // The check is marked complete even when the service returned no guidance, so
                    // SAPluginTask.ShouldRun stops polling unless a forced check is set. If
                    // deserializing or AddNewRecords throws, control jumps to a catch and neither
                    // this value nor the notification is written.
                    _registryHelper.SaveSetting(RegistrySettings.SWAGuidanceCheckComplete, 1);
                    _ngaPluginNotification.NGAPluginRegistryNotification();
                }
                catch (System.Net.WebException ex)
                {
                    // A WebException during the fetch is logged only at Debug level under
                    // GDNPGN-107, unlike the request stage, but it is still sent as telemetry and
                    // rethrown.
                    string errorTrackingCode = Guid.NewGuid().ToString();
                    _logger.Debug(new LogMessage()
                    {
                        CmpName = LocalSettings.SAPluginError,
                        ErrCode = "GDNPGN-107",
                        ErrId = errorTrackingCode,
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "SAPlugin PollForGuidance: Error getting requested Guidance from web service.",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    var context = new PluginContext()
                    {
                        Parameters = new Dictionary<string, object>()
                        {
                            {"EventTrackingCode", errorTrackingCode},
                            {"ErrCode", "GDNPGN-107"},
                            {"ExceptionList", ex.GetInnerExceptionMessages().ToList()},
                            {"Message", "SAPlugin PollForGuidance: Error getting requested Guidance from web service"},
                            {"MethodBase", MethodInfo.GetCurrentMethod()}
                        }
                    };
                    SendEventTelemetryPlugin("GuidanceFailed", context);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other fetch-stage failure, including a JSON parse error from
                    // DeserializeObject or a repository error, is logged under GDNPGN-102, sent as
                    // telemetry and rethrown.
                    string errorTrackingCode = Guid.NewGuid().ToString();
                    _logger.Error(new LogMessage()
                    {
                        CmpName = LocalSettings.SAPluginError,
                        ErrCode = "GDNPGN-102",
                        ErrId = errorTrackingCode,
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "SAPlugin PollForGuidance: Error getting requested Guidance from web service.",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    var context = new PluginContext()
                    {
                        Parameters = new Dictionary<string, object>()
                        {
                            {"EventTrackingCode", errorTrackingCode},
                            {"ErrCode", "GDNPGN-102"},
                            {"ExceptionList", ex.GetInnerExceptionMessages().ToList()},
                            {"Message", "SAPlugin PollForGuidance: Error getting requested Guidance from web service"},
                            {"MethodBase", MethodInfo.GetCurrentMethod()}
                        }
                    };
                    SendEventTelemetryPlugin("GuidanceFailed", context);
                    throw;
                }
            }




        }


    }
}
