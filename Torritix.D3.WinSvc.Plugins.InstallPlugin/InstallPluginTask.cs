/*
 * Processes software install requests held in the local repository and reports each one's progress
 * as telemetry events. ExecuteTask either processes the stored requests directly or first builds
 * or refreshes an Install record from the parameters of an incoming PluginContext.
 * ProcessInstallRequests takes every Pending request, marks it and persists it, hands it to
 * InstallManager.StartInstall, then stores the outcome on the Install and on any matching
 * ClientApplication. Each request gets one PluginContext, which carries its tracking code,
 * filename and any exception details through an InstallationStarted event and then an
 * InstallationCompleted or InstallationFailed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.WinSvc.Security;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Plugins;

namespace Torritix.D3.WinSvc.Plugins.InstallPlugin
{
    public sealed class InstallPluginTask : PluginTask
    {
        /// <summary>
        /// AllowRecomposition lets MEF replace this field after construction, although the
        /// importing constructor also assigns it.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;
        private static bool _skipRegKeyConfirmation;

        /// <summary>
        /// MEF builds the task through this constructor, supplying the repository, logger and event
        /// sender.
        /// </summary>
        [ImportingConstructor]
        public InstallPluginTask(IClientDataRepository repository,
            IWin32Logging logger,
            IPlatinumEventSender platinumEventSender)
            : base(repository, logger)
        {
            // Sets the base configuration's message template and clears its minimum message sync
            // interval.
            DefaultConfiguration.MessageTemplate = MessageTemplate.WinSvcAgent;
            DefaultConfiguration.MinimumMessageSyncInterval = null;
            _platinumEventSender = platinumEventSender;

        }

        /// <summary>
        /// With no context, only the requests already stored are processed. With a context, the
        /// request it describes is saved first, so ProcessInstallRequests can read it back from the
        /// repository. That request is installed only if its Status is Pending.
        /// </summary>
        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // This PluginDidntRun outcome is returned unchanged when ProcessContextInfo fails and
            // returns null.
            RulesetResult result = new RulesetResult
            {
                Outcome = Outcome.PluginDidntRun
            };

            if (context == null)
            {
                result = await ProcessInstallRequests();
            }
            else
            {
                Install installRequest = await ProcessContextInfo(context);
                if (installRequest != null)
                {
                    await Repository.UpdateAsync<Install>(installRequest).ConfigureAwait(false);
                    result = await ProcessInstallRequests();
                }
            }
            return result;
        }

        /// <summary>
        /// The one RulesetResult is passed to StartInstall for every request and is returned after
        /// the loop. When no request is Pending, it is returned with its default values.
        /// </summary>
        public async Task<RulesetResult> ProcessInstallRequests()
        {
            RulesetResult result = new RulesetResult();
            List<Install> installRequests = new List<Install>();

            installRequests = await GetInstallRequests();
            if (!installRequests.Any())
            {
                // A failure while logging is swallowed so that an empty queue still returns
                // normally.
                try
                {
                    Logger.Info(new LogMessage
                    {
                        Message = "Repository has no download requests to process",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }
                catch (Exception)
                {
                    // ignored
                }

                return result;
            }

            foreach (var installRequest in installRequests)
            {
                // A fresh GUID per request gives the Started event and the Completed or Failed
                // event for that request the same EventTrackingCode.
                PluginContext context = new PluginContext
                {
                    Parameters = new Dictionary<string, object>
                    {
                        {"EventTrackingCode", Guid.NewGuid().ToString()},
                        {"Url", installRequest.DownloadFileName},
                        {"Filename", installRequest.Name}
                    }
                };
                SendEventTelemetryPlugin("InstallationStarted", context);

                // Moving the request off Pending and persisting it before the install starts means
                // GetInstallRequests will not select it again on a later pass.
                installRequest.Status = InstallStatus.DownloadCompleted;
                await Repository.UpdateAsync<Install>(installRequest).ConfigureAwait(false);
                // The callback adds exception details to this request's context only. The same
                // context object then carries them into the InstallationFailed event sent
                // afterwards. The shared result's error messages are cleared, so they are this
                // request's only.
                result.ErrorMessages = new List<string>();
                var installResult = await InstallManager.StartInstall(installRequest, result, (exception, errorCode) =>
                {
                    UpdateEventData(context, exception, errorCode);
                });

                await Repository.UpdateAsync<Install>(installResult).ConfigureAwait(false);

                // FirstOrDefault returns null when no ClientApplication has a MessageId equal to
                // the install's MessageId; then there is none to update. The
                // match is by string comparison, so both sides must be formatted the same way.
                var clientApplication = Repository.Select<ClientApplication>().FirstOrDefault(X => X.MessageId.ToString() == installResult.MessageId);
                if (clientApplication != null)
                {
                    // The application status comes from installRequest.Status: Installed maps to
                    // Installed, and every other status maps to InstallFailed.
                    clientApplication.ApplicationStatus = installRequest.Status == InstallStatus.Installed ? ClientApplicationStatus.Installed : ClientApplicationStatus.InstallFailed;
                    await Repository.UpdateAsync<ClientApplication>(clientApplication).ConfigureAwait(false);
                }

                // The context still holds Filename, the tracking code and any exception details
                // added by the callback, and SendEventInstalled adds only keys that are still
                // missing.
                SendEventInstalled(installRequest, context, result);
            }

            return result;
        }

        /// <summary>
        /// Loads every Install and filters it in memory, keeping only requests whose Status is
        /// Pending.
        /// </summary>
        public async Task<List<Install>> GetInstallRequests()
        {
            return (await Repository.SelectAsync<Install>().ConfigureAwait(false))
                .Where(m => m.Status == InstallStatus.Pending).ToList();
        }
        /// <summary>
        /// Every key read below must be present with the expected type. A missing key or a failed
        /// cast throws inside the try block, is logged, and gives null.
        /// </summary>
        public async Task<Install> ProcessContextInfo(PluginContext context)
        {
            if (context == null) throw new ArgumentNullException("PluginContext is null");

            try
            {
                string messageId = (string)context.Parameters["MessageId"];
                string downloadLocation = (string)context.Parameters["LocalLocation"];
                string downloadFilename = (string)context.Parameters["FileName"];
                string name = (string)context.Parameters["Name"];

                bool doCheckHash = (bool)context.Parameters["DoCheckHash"];
                // HashType is read only when DoCheckHash is true. Otherwise SHA256 is stored, so
                // the HashType key can be left out when no hash check is wanted.
                var hashType = doCheckHash ? (HashType)context.Parameters["HashType"] : HashType.SHA256;
                bool doCheckTorritixSignature = (bool)context.Parameters["DoCheckTorritixSignature"];

                var installerName = (string)context.Parameters["InstallerName"];
                var silentCommandArgs = (string)context.Parameters["SilentCommandArgs"];
                var interactiveCommandArgs = (string)context.Parameters["InteractiveCommandArgs"];
                var customScript = (string)context.Parameters["CustomScript"];
                var registryKey = (string)context.Parameters["RegistryKey"];
                var hash = (string)context.Parameters["Hash"];

                var status = (InstallStatus)context.Parameters["Status"];

                var licenseKey = (string)context.Parameters["LicenseKey"];
                var isSilentInstall = (bool)context.Parameters["IsSilentInstall"];
                var isRebootNeeded = (bool)context.Parameters["IsRebootNeeded"];

                var pendingInstalls = (await Repository.SelectAsync<Install>().ConfigureAwait(false))
                                            .Where(m => m.MessageId == messageId.ToString());
                // When several stored installs share the MessageId, only the first one is used.
                Install installRequest = pendingInstalls.FirstOrDefault();

                // An existing record takes only the hash settings, signature flag and status from
                // the context. Its installer name, arguments, script, registry key, license and
                // locations stay as they were.
                if (installRequest != null)
                {
                    installRequest.DoCheckHash = doCheckHash;
                    installRequest.Hash = hash;
                    installRequest.HashType = hashType;
                    installRequest.DoCheckTorritixSignature = doCheckTorritixSignature;
                    installRequest.Status = status;
                }
                else
                {
                    // A new record starts with InstallProgress 0, DFUpdated false and a UTC
                    // creation time, and takes every other field from the context.
                    installRequest = new Install()
                    {
                        MessageId = messageId,
                        LocalLocation = downloadLocation,
                        DownloadFileName = downloadFilename,
                        Status = status,
                        InstallProgress = 0,
                        Hash = hash,
                        HashType = hashType,
                        DoCheckHash = doCheckHash,
                        DoCheckTorritixSignature = doCheckTorritixSignature,
                        InstallerName = installerName,
                        SilentCommandArgs = silentCommandArgs,
                        InteractiveCommandArgs = interactiveCommandArgs,
                        CustomScript = customScript,
                        RegistryKey = registryKey,
                        LicenseKey = licenseKey,
                        IsSilentInstall = isSilentInstall,
                        IsRebootNeeded = isRebootNeeded,
                        Name = name,
                        DFUpdated = false,
                        CreateDate = DateTime.UtcNow
                    };
                }

                return installRequest;
            }
            catch (Exception ex)
            {
                // Each failure is logged under code INSTMGR-240 with a fresh ErrId and the
                // messages of the exception's inner exceptions.
                Logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.InstallPluginTaskError,
                    ErrCode = "INSTMGR-240",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Exception in ProcessContextInfo:",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                return null;
            }
        }
        /// <summary>
        /// Each key is added only if absent. So if the callback runs more than once for a request,
        /// the first exception's details are kept.
        /// </summary>
        private void UpdateEventData(PluginContext context, Exception ex, string errorCode)
        {
            if (!context.Parameters.ContainsKey("ExceptionList"))
            {
                context.Parameters.Add("ExceptionList", ex.GetInnerExceptionMessages().ToList());
            }
            if (!context.Parameters.ContainsKey("MethodBase"))
            {
                // Builds a "Type.Method" string from the method that threw. When ReflectedType is
                // null, the string starts with the dot.
                context.Parameters.Add("MethodBase", ex.TargetSite.ReflectedType?.FullName + "." + ex.TargetSite.Name);
            }
            if (!context.Parameters.ContainsKey("ErrCode"))
            {
                context.Parameters.Add("ErrCode", errorCode);
            }
            if (!context.Parameters.ContainsKey("Message"))
            {
                context.Parameters.Add("Message", "Install plugin StartInstall exception");
            }
        }

        /// <summary>
        /// Both branches record the Filename and use the status name as ExitCode. On failure, the
        /// result's error messages become the ExceptionList, and the first of them becomes the
        /// Message, unless the callback already supplied these keys.
        /// </summary>
        private void SendEventInstalled(Install installRequest, PluginContext context, RulesetResult result)
        {
            if (installRequest.Status == InstallStatus.Installed)
            {
                if (!context.Parameters.ContainsKey("Filename"))
                {
                    context.Parameters.Add("Filename", installRequest.Name);
                }
                if (!context.Parameters.ContainsKey("ExitCode"))
                {
                    context.Parameters.Add("ExitCode", installRequest.Status.ToString());
                }
                SendEventTelemetryPlugin("InstallationCompleted", context);
            }
            else
            {
                if (!context.Parameters.ContainsKey("Filename"))
                {
                    context.Parameters.Add("Filename", installRequest.Name);
                }
                if (!context.Parameters.ContainsKey("ExitCode"))
                {
                    context.Parameters.Add("ExitCode", installRequest.Status.ToString());
                }
                if (!context.Parameters.ContainsKey("ExceptionList"))
                {
                    context.Parameters.Add("ExceptionList", result?.ErrorMessages);
                }
                if (!context.Parameters.ContainsKey("Message"))
                {
                    // result is shared across all requests in the loop; its error messages are
                    // cleared before each request's install, so they belong to this request.
                    context.Parameters.Add("Message", result?.ErrorMessages.FirstOrDefault());
                }
                SendEventTelemetryPlugin("InstallationFailed", context);
            }

        }

        /// <summary>
        /// The same context is sent more than once for a request, first as Started and then as
        /// Completed or Failed. So an existing WinSvcEventName entry is overwritten rather than
        /// added again, which would throw on a duplicate key.
        /// </summary>
        private void SendEventTelemetryPlugin(string eventName, PluginContext context = null)
        {
            // When there is no context or no parameter dictionary, a context carrying only the
            // event name is sent.
            if (context?.Parameters == null)
            {
                context = new PluginContext
                {
                    Parameters = new Dictionary<string, object>
                    {
                        {"WinSvcEventName", eventName}
                    }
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

    }
}
