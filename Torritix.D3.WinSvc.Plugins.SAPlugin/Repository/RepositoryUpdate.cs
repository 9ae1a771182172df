/*
 * Turns a received guidance list into local records and reports how many entries arrived. For each
 * entry whose name matches no existing client application, DownloadIcon first stores an icon file
 * and rewrites the entry's icon to that local path. Then a message, a client application, a step
 * guide and a notification are inserted in that order, all sharing one new message id. A failure
 * in any step is logged and the loop moves on to the next entry. After the loop, a non-empty list
 * sends one GuidanceReceived telemetry event through SendEventTelemetryPlugin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI;
using Torritix.D3.WinSvc.Controller;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin.Repository
{
    [Export(typeof (IRepositoryUpdate))]
    [Export(typeof (RepositoryUpdate))]
    public class RepositoryUpdate : IRepositoryUpdate
    {
        private readonly IClientDataRepository _repository;
        private readonly IWin32Logging _logger;
        private readonly IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public RepositoryUpdate(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        {
            this._repository = repository;
            this._logger = logger;
            this._platinumEventSender = platinumEventSender;
        }

        /// <summary>
        /// Entries are handled in list order. The telemetry count is the full array length, so with
        /// three entries of which two already exist locally, NumGuidanceReceived is still 3.
        /// </summary>
        public async Task AddNewRecords(GuidanceListJson guidances, string locale)
        {
            foreach (GuidanceJson guidance in guidances.guidanceInstances)
            {
                // The whole client application set is reloaded on every pass, so an entry inserted
                // earlier in this loop is seen too. Two entries named "Foo" and "foo" yield only
                // one record, because the match ignores case.
                var result =
                    (await this._repository.SelectAsync<ClientApplication>().ConfigureAwait(false)).FirstOrDefault(ca =>
                        ca.Name.Equals(guidance.name, StringComparison.OrdinalIgnoreCase));

                if (result != null)
                    continue;

                try
                {
                    // One id ties together the Message, ClientApplication, guidance and
                    // Notification rows for this entry.
                    Guid messageId = Guid.NewGuid();
                    // This must run before the inserts, because it replaces guidance.icon with a
                    // local file path that the manifest item, client application and notification
                    // then store.
                    await this.DownloadIcon(guidance);

                    // A false result would stop the whole loop, not just this entry.
                    // AddNewMessageRecord returns true once its insert completes, and a failed
                    // insert throws into the catch below instead.
                    if (!(await this.AddNewMessageRecord(messageId, guidance)))
                        break;

                    await this.AddNewCaRecord(messageId, guidance);
                    await this.AddNewGuidance(messageId, guidance);
                    await this.AddNewNotificationRecord(messageId, guidance);
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so one bad entry does not stop the rest.
                    // Rows already inserted for that entry stay, as nothing here removes them.
                    this._logger.Error(new LogMessage
                    {
                        CmpName = LocalSettings.DBError,
                        ErrCode = "DBError-380",
                        ErrId = Guid.NewGuid().ToString(),
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "Error adding new entitlement record",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                }
            }

            if(guidances.guidanceInstances.Length > 0)
            {
                var context = new PluginContext
                {
                    Parameters = new Dictionary<string, object>()
                    {
                        {"EventTrackingCode", Guid.NewGuid().ToString()},
                        {"NumGuidanceReceived", guidances.guidanceInstances.Length},
                        {"GuidanceLanguage", locale}
                    }
                };

                this._logger.Debug(new LogMessage
                {
                    Message = string.Format("AddNewRecords - Sending GuidanceReceived Platinum event: " +
                                            "EventTrackingCode: {0}, NumGuidanceReceived: {1}, GuidanceLanguage: {2}", context.Parameters["EventTrackingCode"],
                                            context.Parameters["NumGuidanceReceived"], context.Parameters["GuidanceLanguage"]),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                // The helper adds WinSvcEventName to this same dictionary before sending.
                SendEventTelemetryPlugin("GuidanceReceived", context);
            }
        }

        /// <summary>
        /// Builds the guidance as one object tree (page, then step groups, then steps), keeping the
        /// order of the JSON arrays, and inserts it with a single call.
        /// </summary>
        private async Task AddNewGuidance(Guid messageId, GuidanceJson guidanceJson)
        {
            var guidance = new ClientApplicationGuidance
            {
                MessageId = messageId,
                PageTitle = guidanceJson.header,
                HelpStepsListTitle = guidanceJson.subHeader,
                LinkUrl = guidanceJson.goToUrl
            };
            guidance.ClientApplicationGuidanceStepGroups = new List<ClientApplicationGuidanceStepGroup>();

            foreach (var stepGroup in guidanceJson.stepGroups)
            {
                var cag = new ClientApplicationGuidanceStepGroup { Description = stepGroup.title };
                guidance.ClientApplicationGuidanceStepGroups.Add(cag);

                cag.ClientApplicationGuidanceSteps = new List<ClientApplicationGuidanceStep>();

                foreach (var step in stepGroup.steps)
                {
                    var caStep = new ClientApplicationGuidanceStep { Text = step };
                    cag.ClientApplicationGuidanceSteps.Add(caStep);
                }
            }

            await _repository.InsertAsync<ClientApplicationGuidance>(guidance);
        }

        /// <summary>
        /// Dates here are local time, unlike the UTC dates on the Message. Title and Text are
        /// fixed, while AppTitle and Icon come from the entry, the icon already being a local path.
        /// </summary>
        private async Task AddNewNotificationRecord(Guid messageId, GuidanceJson guidanceJson)
        {
            var notification = new Notification
            {
                DisplayedOn = null,
                NextDisplayTime = DateTime.Now,
                Title = "Get Your Software!",
                Text = "Click here to get these programs:",
                AppTitle = guidanceJson.name,
                CreateDate = DateTime.Now,
                DeleteDate = null,
                UpdateDate = null,
                Icon = guidanceJson.icon,
                IsDeleted = false,
                MessageId = messageId
            };

            await this._repository.InsertAsync(notification).ConfigureAwait(false);
        }

        /// <summary>
        /// The client application is recorded as Available with an empty download URL, hash and
        /// arguments. InstallerName holds the entry's goToUrl and IconPath holds the local icon
        /// path. Its Name is what AddNewRecords matches on to skip entries already stored.
        /// </summary>
        private async Task AddNewCaRecord(Guid messageId, GuidanceJson guidanceJson)
        {
                var clientApp = new ClientApplication
                {
                    Name = guidanceJson.name,
                    MessageId = messageId,
                    InstallVersion = "1.0.0.0",
                    ApplicationStatus = ClientApplicationStatus.Available,
                    CreateDate = DateTime.Now,
                    DeleteDate = DateTime.Now,
                    InstallDate = DateTime.Now,
                    UpdateDate = DateTime.Now,
                    DownloadFileName = "emptyWithGuidance.pkg",
                    DownloadFileUrl = string.Empty,
                    LocalLocation = string.Empty,
                    Hash = string.Empty,
                    IconPath = guidanceJson.icon,
                    InstallerName = guidanceJson.goToUrl,
                    IsSilentInstall = false,
                    IsRebootNeeded = false,
                    IsDeleted = false,
                    IsInError = false,
                    SilentCommandArgs = string.Empty,
                    PendingVersion = "2.1.0.0",
                    InteractiveCommandArgs = string.Empty,
                    CustomScript = string.Empty,
                    RegistryKey = string.Empty
                };
                await this._repository.InsertAsync(clientApp).ConfigureAwait(false);

                this._logger.Info(new LogMessage
                {
                    Message = "AddNewCaRecord - Guidance Entitlement received - Name: " + clientApp.Name,
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            return;
        }

        /// <summary>
        /// The manifest item's Value is only the file name of the local icon path, e.g. a path
        /// ending in logo.png gives logo.png. LocalLocation names the downloads folder where
        /// DownloadIcon saved it.
        /// </summary>
        private async Task<bool> AddNewMessageRecord(Guid messageId, GuidanceJson guidanceJson)
        {

            // Update Icon ClientAppManifest item
            // Extract filename from Icon url
            var manifestItem = new ManifestItem
            {
                Name = "Icon",
                Value = Path.GetFileName(guidanceJson.icon),
                CreateDate = DateTime.UtcNow,
                IsDownloaded = true,
                IsManual = false,
                LocalLocation = Torritix.D3.Core.Constants.File.DownloadsPath
            };

            // Creating Message and ClientAppManifest and ClientAppManifestItem because...
            var neonFields = new List<NeonField>();

            // Dates here are UTC. The start is set one minute in the past and the envelope expires
            // seven days after creation, e.g. created at 12:00 gives start 11:59 and expiry at
            // 12:00 seven days on.
            var message = new Message
            {
                EnvelopeId = Guid.NewGuid(),
                MessageId = messageId,
                MessageStatus = ServerMessageStatus.Pending,
                MessageName = guidanceJson.name,
                MessageStartDate = DateTime.UtcNow.AddMinutes(-1),
                MessagePriority = 10,
                ViewedOnDate = DateTime.UtcNow,
                MessageTemplate = MessageTemplate.Guided,
                ManifestItems = new List<ManifestItem> { manifestItem },
                Properties = neonFields,
                CreateDate = DateTime.UtcNow,
                EnvelopeStartDate = DateTime.UtcNow,
                EnvelopeExpireDate = DateTime.UtcNow.AddDays(7),
            };
            await _repository.InsertAsync<Message>(message).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Makes sure the downloads folder exists, then stores either the downloaded icon or a copy
        /// of the default icon there and points guidanceJson.icon at the stored file. A failed
        /// download falls back to the default instead of propagating.
        /// </summary>
        private async Task DownloadIcon(GuidanceJson guidanceJson)
        {            
            if (!Directory.Exists(Torritix.D3.Core.Constants.File.DownloadsPath))
            {
                InputOutputPathExtensions.SafeCreateDirectory(Torritix.D3.Core.Constants.File.DownloadsPath);
            }

            if (!string.IsNullOrEmpty(guidanceJson.icon))
            {
                // The saved name is the last path segment of the icon address, so an icon ending
                // in logo.png is saved as logo.png. Entries whose icons share a file name
                // overwrite each other's file.
                var filename = Path.GetFileName(guidanceJson.icon);
                var destinationFilePath = Path.Combine(Torritix.D3.Core.Constants.File.DownloadsPath, filename);
                if (InputOutputPathExtensions.isSafeExists(destinationFilePath))
                {
                    InputOutputPathExtensions.SafeDeleteFile(destinationFilePath);
                }
                using (WebClientHelper client = new WebClientHelper())
                {
                    try
                    {
                        await client.DownloadFileTaskAsync(guidanceJson.icon, destinationFilePath);
                        guidanceJson.icon = destinationFilePath;
                    }
                    catch
                    {
                        // Copy default icon
                        System.IO.File.Copy(Torritix.D3.Core.Constants.File.DefaultCirrusIcon, Torritix.D3.Core.Constants.File.DownloadsPath + "default.png", true);
                        // The default path is built by plain concatenation, so it lands inside the
                        // downloads folder only when DownloadsPath ends with a separator. The copy
                        // overwrites any earlier default.png.
                        guidanceJson.icon = Torritix.D3.Core.Constants.File.DownloadsPath + "default.png";
                    }
                }
            }
            else
            {
                // Copy default icon
                System.IO.File.Copy(Torritix.D3.Core.Constants.File.DefaultCirrusIcon, Torritix.D3.Core.Constants.File.DownloadsPath + "default.png", true);
                guidanceJson.icon = Torritix.D3.Core.Constants.File.DownloadsPath + "default.png";
            }
        }

        /// <summary>
        /// Ensures the context carries WinSvcEventName set to eventName. A missing context or
        /// parameter dictionary is replaced by a new context holding only that key; an existing key
        /// is overwritten; otherwise the key is added. A passed-in dictionary is changed in place.
        /// </summary>
        private void SendEventTelemetryPlugin(string eventName, PluginContext context = null)
        {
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
            else if (context.Parameters.ContainsKey("WinSvcEventName"))
            {
                context.Parameters["WinSvcEventName"] = eventName;
            }
            else
            {
                context.Parameters.Add("WinSvcEventName", eventName);
            }

            // Sends 'request for guidance received' platinum
            this._platinumEventSender.SendEventTelemetryPlugin(context);
        }
    }
}
