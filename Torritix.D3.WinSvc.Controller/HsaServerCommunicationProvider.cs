/*
 * Serves the service side of the HSA channel. Each public method takes one part of a client
 * request and reads or changes rows in the repository passed to it. Most methods then reply by
 * building an HsaCommunicationMessage and handing it to HSAInterface.SendMessage;
 * CheckForNotifications instead returns its message to the caller. Download and install requests
 * pass a PluginContext of named parameters to the loader's SyncExecute. The long-running tasks go
 * through RunInBackground, so the client gets a progress reply at once and another when the task
 * returns; both replies are rebuilt from the newest Download or Install row for the message id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller.CustomDbReaders;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.PluginManager;
using static Torritix.D3.Core.Constants;
using D3Constants = Torritix.D3.Core.Constants;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Handles the parts of a client message for the service: reads and writes the repository,
    /// runs the download and install plug-in tasks through the loader (downloads and installs run
    /// in the background and report when they end) and answers through HSAInterface.SendMessage.
    /// </summary>
    [Export(typeof(IHsaServerCommunicationProvider))]
    public class HsaServerCommunicationProvider : IHsaServerCommunicationProvider
    {
        /// <summary>
        /// Gives the guidance for a message id and the program to open for it. It is set once by
        /// the MEF constructor.
        /// </summary>
        private readonly IGuidanceReader _guidanceReader;
        /// <summary>
        /// Republishes the entitlement registry flags after client application rows change, in
        /// UpdateClientAppRecord and ResetApp.
        /// </summary>
        private readonly INGAPluginNotification _ngaPluginNotification;
        /// <summary>
        /// Every call on it goes through ?., so a null logger only drops log entries instead of
        /// throwing. It is also handed to the guidance reader when the target program is looked up.
        /// </summary>
        private readonly IWin32Logging _logger;

        /// <summary>
        /// MEF creates the export through this constructor and fills the three parameters from its
        /// container.
        /// </summary>
        [ImportingConstructor]
        public HsaServerCommunicationProvider(IGuidanceReader guidanceReader, INGAPluginNotification ngaPluginNotification, IWin32Logging logger)
        {
            _guidanceReader = guidanceReader;
            _ngaPluginNotification = ngaPluginNotification;
            _logger = logger;
        }

        #region Notifications

        /// <summary>
        /// Stamps DisplayedOn on the stored notifications the client reports as displayed (the
        /// message itself and each entry of its list with DisplayedOn set) and marks their client
        /// applications as notified.
        /// </summary>
        public void ParseNotificationMessage(IClientDataRepository repository, NotificationMessage message)
        {
            // Builds the (id, time) pairs to apply, with the top-level message first and then the
            // list entries. Pairs with an empty id or no DisplayedOn are dropped, and a null list
            // counts as empty. Example: top-level (A, null) and list [(B, 10:00), (Guid.Empty,
            // 10:05)] leave only (B, 10:00).
            var displayed = (message.Notifications ?? new List<Notification>())
                .Select(n => (n.MessageId, n.DisplayedOn))
                .Prepend((message.MessageId, message.DisplayedOn))
                .Where(n => n.MessageId != Guid.Empty && n.DisplayedOn != null)
                .ToList();

            // Only rows not yet stamped are touched, so the first time recorded for a notification
            // is the one kept.
            foreach (var item in displayed)
            {
                foreach (var notification in repository.Select<Notification>().Where(n => n.MessageId == item.MessageId && n.DisplayedOn == null))
                {
                    notification.DisplayedOn = item.DisplayedOn;
                    repository.Update(notification);
                }

                // Applications with this id are flagged even when no notification row matched
                // above. Rows already flagged are skipped, so they are not updated again.
                foreach (var application in repository.Select<ClientApplication>().Where(a => a.MessageId == item.MessageId && !a.NotificationDisplayed))
                {
                    application.NotificationDisplayed = true;
                    repository.Update(application);
                }
            }
        }

        /// <summary>
        /// The notifications still to show: not deleted, never displayed and due. Title and text
        /// are those of the first one.
        /// </summary>
        public HsaCommunicationMessage CheckForNotifications(IClientDataRepository repository)
        {
            // Local time, compared with NextDisplayTime; a null NextDisplayTime counts as due at
            // once.
            var now = DateTime.Now;
            // IsDeleted != true also keeps rows whose flag is null. Ordering by Id puts the lowest
            // Id first, and that row supplies the title and text of the reply.
            var notifications = repository.Select<Notification>()
                .Where(n => n.IsDeleted != true && n.DisplayedOn == null && (n.NextDisplayTime == null || n.NextDisplayTime <= now))
                .OrderBy(n => n.Id)
                .ToList();
            // When nothing is due, the reply still carries a NotificationMessage with Guid.Empty,
            // empty strings and an empty list, not null.
            var first = notifications.FirstOrDefault();

            return new HsaCommunicationMessage
            {
                NotificationMessage = new NotificationMessage
                {
                    MessageId = first?.MessageId ?? Guid.Empty,
                    Title = first?.Title ?? "",
                    Text = first?.Text ?? "",
                    Notifications = notifications,
                    DisplayedOn = null
                }
            };
        }

        #endregion Notifications

        #region Downloads

        /// <summary>
        /// Only reports the newest Download row's status and progress for the message id; no
        /// plug-in task is called.
        /// </summary>
        public void DownloadProgressCheck(ILoader loader, IClientDataRepository repository, HsaCommunicationMessage message)
        {
            SendDownloadProgress(repository, message.DownloadMessage.MessageId);
        }

        /// <summary>
        /// Starts the download plug-in task for the client application with the message's id; the
        /// file goes to DownloadsPath\&lt;MessageId&gt;\. Replies at once and again when the task
        /// ends.
        /// </summary>
        public void InitiateDownloadProcess(ILoader loader, HsaCommunicationMessage message, IClientDataRepository repository)
        {
            var messageId = message.DownloadMessage.MessageId;
            var application = repository.Select<ClientApplication>().FirstOrDefault(a => a.MessageId == messageId);
            // Without an application row nothing is started. The reply still goes out with
            // whatever Download row exists, or with Unknown and 0.
            if (application == null)
            {
                LogError("HSA-501", $"No client application {messageId} to download");
                SendDownloadProgress(repository, messageId);
                return;
            }

            // The name is built from the target name and pending version when none is given.
            var fileName = string.IsNullOrEmpty(application.DownloadFileName)
                ? $"{application.Name}-{application.PendingVersion}{Path.GetExtension(application.DownloadFileUrl)}"
                : application.DownloadFileName;
            // Example of the default name: Name Viewer, PendingVersion 2.1 and a URL ending in
            // setup.msi give Viewer-2.1.msi. Each download gets its own folder named by the
            // message id, so same-named files of two applications do not collide. DoCheckHash is
            // on only when a hash is stored; the signature check is always requested.
            var context = new PluginContext
            {
                Parameters = new Dictionary<string, object>
                {
                    { "MessageId", messageId },
                    { "LocalLocation", Path.Combine(D3Constants.File.DownloadsPath, messageId.ToString(), fileName) },
                    { "FileName", fileName },
                    { "Url", application.DownloadFileUrl },
                    { "DoCheckHash", !string.IsNullOrEmpty(application.Hash) },
                    { "Hash", application.Hash },
                    { "HashType", HashType.SHA256 },
                    { "DoCheckTorritixSignature", true }
                }
            };

            // This first reply goes out before the task starts, so it shows any earlier Download
            // row, or Unknown and 0.
            SendDownloadProgress(repository, messageId);
            // SyncExecute is called on a pool thread, so this request returns at once. If it
            // throws, RunInBackground logs HSA-500 and the closing reply below is not sent.
            RunInBackground(() =>
            {
                loader.SyncExecute(D3Constants.Plugins.DownloadPluginName, D3Constants.Plugins.DownloadPluginTaskName, context);
                // Second reply, reporting what the download task left in the newest Download row.
                SendDownloadProgress(repository, messageId);
            });
        }

        public void PauseDownloadProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message)
        {
            var messageId = message.DownloadMessage.MessageId;
            // The pause task is given a one-item list rather than a single Guid. The reply is sent
            // after the task returns and shows the row as it is then.
            loader.SyncExecute(D3Constants.Plugins.DownloadPluginName, D3Constants.Plugins.DownloadPluginPauseDownloadTask, MessageIdListContext(messageId));
            SendDownloadProgress(repository, messageId);
        }

        public void CanceDownloadProcess(ILoader loader, HsaCommunicationMessage message)
        {
            // Cancel sends no reply of its own.
            loader.SyncExecute(D3Constants.Plugins.DownloadPluginName, D3Constants.Plugins.DownloadPluginCancelDownloadsTask, MessageIdListContext(message.DownloadMessage.MessageId));
        }

        /// <summary>
        /// The resume task runs until the transfer ends, so it runs in the background.
        /// </summary>
        public void ResumeDownloadProcess(ILoader loader, HsaCommunicationMessage message)
        {
            // Unlike pause and cancel, resume is given a single Guid rather than a list.
            var context = new PluginContext { Parameters = new Dictionary<string, object> { { "MessageId", message.DownloadMessage.MessageId } } };
            // No progress reply is sent from here.
            RunInBackground(() => loader.SyncExecute(D3Constants.Plugins.DownloadPluginName, D3Constants.Plugins.DownloadPluginResumeDownloadTask, context));
        }

        private static PluginContext MessageIdListContext(Guid messageId)
        {
            // Shared by pause and cancel: MessageId holds a one-element List<Guid> instead of a
            // Guid.
            return new PluginContext { Parameters = new Dictionary<string, object> { { "MessageId", new List<Guid> { messageId } } } };
        }

        private static void SendDownloadProgress(IClientDataRepository repository, Guid messageId)
        {
            // Download rows keep the id as a string, so the Guid is compared through ToString.
            // When several rows share the id, the one with the highest Id is used.
            var download = repository.Select<Download>().Where(d => d.MessageId == messageId.ToString()).OrderBy(d => d.Id).LastOrDefault();
            // When no row exists, the reply reports Unknown and 0 rather than an error.
            HSAInterface.SendMessage(new HsaCommunicationMessage
            {
                DownloadMessage = new DownloadMessage
                {
                    DownloadCommand = DownloadCommand.CheckDownloadProgress,
                    MessageId = messageId,
                    Status = download?.Status ?? DownloadStatus.Unknown,
                    DownloadProgress = download?.DownloadProgress ?? 0
                }
            });
        }

        #endregion Downloads

        #region Installs

        /// <summary>
        /// Replies with the state of the Install row with this id, or with an Error command when
        /// there is none.
        /// </summary>
        public void InstallProgressCheck(IClientDataRepository repository, int id)
        {
            // Looked up by the Install row's own Id, not by message id.
            var install = repository.Select<Install>().FirstOrDefault(i => i.Id == id);
            HSAInterface.SendMessage(new HsaCommunicationMessage
            {
                InstallMessage = install != null ? ToInstallMessage(install) : new InstallMessage { InstallCommand = InstallCommand.Error, Id = id }
            });
        }

        /// <summary>
        /// Installs the downloaded client application unless an install of it is already recorded,
        /// in which case only its state is sent.
        /// </summary>
        public void InitiateInstallProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message)
        {
            StartInstall(repository, loader, message.InstallMessage.MessageId, false);
        }

        /// <summary>
        /// Installs the downloaded client application again; the install task puts an existing
        /// Install row back to Pending.
        /// </summary>
        public void InitiateInstallAgainProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message)
        {
            StartInstall(repository, loader, message.InstallMessage.MessageId, true);
        }

        private void StartInstall(IClientDataRepository repository, ILoader loader, Guid messageId, bool again)
        {
            // Both rows are needed. The installer path and hash settings come from the newest
            // Download row, and the installer arguments come from the application.
            var application = repository.Select<ClientApplication>().FirstOrDefault(a => a.MessageId == messageId);
            var download = repository.Select<Download>().Where(d => d.MessageId == messageId.ToString()).OrderBy(d => d.Id).LastOrDefault();
            // The error reply carries only the message id and the Error command; it has no Install
            // Id.
            if (application == null || download == null)
            {
                LogError("HSA-502", $"No downloaded client application {messageId} to install");
                HSAInterface.SendMessage(new HsaCommunicationMessage { InstallMessage = new InstallMessage { InstallCommand = InstallCommand.Error, MessageId = messageId } });
                return;
            }

            // The current state is sent before deciding: the existing row's progress, or a Pending
            // placeholder when there is no row yet.
            var install = FindInstall(repository, messageId);
            SendInstallProgress(install, messageId);
            // Example: a first request with no Install row starts the task. A repeat request finds
            // the row and stops after the reply. An again request starts the task even when a row
            // exists.
            if (install != null && !again)
            {
                return;
            }

            // Download.LocalLocation holds the full file path and is split here into folder and
            // file name. MessageId goes in as a string, not as the Guid used in the download
            // context.
            var context = new PluginContext
            {
                Parameters = new Dictionary<string, object>
                {
                    { "MessageId", messageId.ToString() },
                    { "LocalLocation", Path.GetDirectoryName(download.LocalLocation) },
                    { "FileName", Path.GetFileName(download.LocalLocation) },
                    { "Name", application.Name },
                    { "DoCheckHash", download.DoCheckHash },
                    { "HashType", download.HashType },
                    { "DoCheckTorritixSignature", download.DoCheckTorritixSignature },
                    { "InstallerName", application.InstallerName },
                    { "SilentCommandArgs", application.SilentCommandArgs },
                    { "InteractiveCommandArgs", application.InteractiveCommandArgs },
                    { "CustomScript", application.CustomScript },
                    { "RegistryKey", application.RegistryKey },
                    { "Hash", download.Hash },
                    { "Status", InstallStatus.Pending },
                    { "LicenseKey", application.LicenseKey },
                    { "IsSilentInstall", application.IsSilentInstall },
                    { "IsRebootNeeded", application.IsRebootNeeded }
                }
            };

            // Runs like the download: the call returns at once, and a second reply follows when
            // the task ends.
            RunInBackground(() =>
            {
                loader.SyncExecute(D3Constants.Plugins.InstallPluginName, D3Constants.Plugins.InstallPluginTaskName, context);
                // The Install row is read again after the task, because the task may have created
                // or changed it.
                SendInstallProgress(FindInstall(repository, messageId), messageId);
            });
        }

        /// <summary>
        /// Returns the Install row with the highest Id for the message id, matched as a string like
        /// Download rows, or null when there is none.
        /// </summary>
        private static Install FindInstall(IClientDataRepository repository, Guid messageId)
        {
            return repository.Select<Install>().Where(i => i.MessageId == messageId.ToString()).OrderBy(i => i.Id).LastOrDefault();
        }

        private static void SendInstallProgress(Install install, Guid messageId)
        {
            // Without a row, the client still gets a Pending progress message that has no Id.
            HSAInterface.SendMessage(new HsaCommunicationMessage
            {
                InstallMessage = install != null ? ToInstallMessage(install) : new InstallMessage { InstallCommand = InstallCommand.CheckInstallProgress, MessageId = messageId, Status = InstallStatus.Pending }
            });
        }

        private static InstallMessage ToInstallMessage(Install install)
        {
            // TryParse leaves Guid.Empty when the stored string does not parse, and the message is
            // still built with that value.
            Guid.TryParse(install.MessageId, out var messageId);
            return new InstallMessage
            {
                InstallCommand = InstallCommand.CheckInstallProgress,
                Id = install.Id,
                MessageId = messageId,
                Status = install.Status,
                InstallProgress = install.InstallProgress
            };
        }

        #endregion Installs

        #region Templates and guidance

        /// <summary>
        /// Replies with the stored message's template, properties and assets.
        /// </summary>
        public void InitiateTemplateMessageProcess(IClientDataRepository repository, TemplateMessage message)
        {
            // Properties and ManifestItems are loaded together with the message, so the
            // conversions below can read them.
            var stored = repository.SelectIncludes<Message>(m => m.Properties, m => m.ManifestItems).FirstOrDefault(m => m.MessageId == message.MessageId);
            // Starts as MessageTemplate.Unknown, so a missing message still gets a reply, without
            // properties or assets.
            var reply = new TemplateMessage { MessageId = message.MessageId, MessageTemplate = MessageTemplate.Unknown };
            if (stored == null)
            {
                LogError("HSA-503", $"No message {message.MessageId} for a template");
            }
            else
            {
                reply.MessageTemplate = stored.MessageTemplate;
                // Null navigation lists are taken as empty, so the reply gets empty lists rather
                // than null.
                reply.Properties = (stored.Properties ?? new List<NeonField>()).Select(p => new UIProperty { Name = p.Name, Value = p.Value, DataType = p.DataType }).ToList();
                reply.Assets = (stored.ManifestItems ?? new List<ManifestItem>()).Select(ToAsset).ToList();
            }

            HSAInterface.SendMessage(new HsaCommunicationMessage { TemplateMessage = reply });
        }

        public void InitiateGuidanceMessageProcess(GuidanceMessage message)
        {
            HSAInterface.SendMessage(new HsaCommunicationMessage { GuidanceMessage = _guidanceReader.GetGuidanceForMessageId(message.MessageId) });
        }

        /// <summary>
        /// Starts the guidance's target program as the signed-in user.
        /// </summary>
        public void InitiateOpenGuidanceTargetApplicationMessageProcess(OpenGuidanceTargetApplicationMessage message)
        {
            // A null or empty target ends the request without any reply.
            var targetApplication = _guidanceReader.GetGuidanceTargetApplicationForMessageId(message.MessageId, _logger);
            if (string.IsNullOrEmpty(targetApplication))
            {
                return;
            }

            // Process.Start with a single string uses shell execution on .NET Framework, so the
            // target may be a program or a file opened by its associated program. The returned
            // Process is not kept.
            ImpersonationHelper.RunImpersonated(() => Process.Start(targetApplication), "OpenGuidanceTargetApplication");
        }

        #endregion Templates and guidance

        #region Client view

        /// <summary>
        /// Replies with the registered plug-ins.
        /// </summary>
        public void InitiateDefaultViewMessage(IClientDataRepository repository, DefaultViewMessage message)
        {
            // Deleted plug-ins are left out; a null IsDeleted counts as present.
            // SupportedTemplates is a comma list parsed without regard to case, and entries that
            // do not parse are dropped. Example: "a,b,,c", where b is no template name, keeps a
            // and c. A null list gives an empty one.
            var plugins = repository.Select<Plugin>().Where(p => p.IsDeleted != true).OrderBy(p => p.Id).Select(p => new PluginModel
            {
                PluginName = p.Name,
                PluginVersion = p.Version,
                MajorVersion = p.MajorVersion,
                MinorVersion = p.MinorVersion,
                PrivateVersion = p.PrivateVersion,
                BuildVersion = p.BuildVersion,
                MessageTemplates = (p.SupportedTemplates ?? "").Split(',')
                    .Select(t => Enum.TryParse(t, true, out MessageTemplate template) ? (MessageTemplate?)template : null)
                    .Where(t => t != null).Select(t => t.Value).ToList(),
                PluginState = p.PluginState
            }).ToList();

            HSAInterface.SendMessage(new HsaCommunicationMessage { DefaultViewMessage = new DefaultViewMessage { Plugins = plugins } });
        }

        /// <summary>
        /// Replies with the stored client applications, each with the manifest items of its
        /// message as assets (file contents in base64). An icon path that is not a file is
        /// replaced by the default icon.
        /// </summary>
        public void PrepareClientAssetsMessage(IClientDataRepository repository, TemplateClientAssetsMessage message)
        {
            // All messages and their manifest items are loaded once and matched in memory for each
            // application.
            var messages = repository.SelectIncludes<Message>(m => m.ManifestItems).ToList();
            // Deleted applications are left out. The icon path is checked on disk when the reply
            // is built, so a missing or empty path falls back to the default icon.
            var applications = repository.Select<ClientApplication>().Where(a => a.IsDeleted != true).OrderBy(a => a.Id).Select(a => new ClientApplicationModel
            {
                MessageId = a.MessageId,
                IconPath = System.IO.File.Exists(a.IconPath) ? a.IconPath : D3Constants.File.DefaultCirrusIcon,
                Name = a.Name,
                InstallVersion = a.InstallVersion,
                PendingVersion = a.PendingVersion,
                InstallDate = a.InstallDate,
                LocalLocation = a.LocalLocation,
                DownloadFileName = a.DownloadFileName,
                DownloadFileUrl = a.DownloadFileUrl,
                InstallerName = a.InstallerName,
                LicenseKey = a.LicenseKey,
                IsSilentInstall = a.IsSilentInstall,
                IsRebootNeeded = a.IsRebootNeeded,
                ApplicationStatus = a.ApplicationStatus,
                NotificationDisplayed = a.NotificationDisplayed,
                Assets = messages.Where(m => m.MessageId == a.MessageId).SelectMany(m => m.ManifestItems ?? new List<ManifestItem>()).Select(ToAsset).ToList()
            }).ToList();

            HSAInterface.SendMessage(new HsaCommunicationMessage { TemplateClientAssetsMessage = new TemplateClientAssetsMessage { ClientApplications = applications } });
        }

        private static AssetsManifestModel ToAsset(ManifestItem item)
        {
            // Copies the stored fields. File content is added only when LocalLocation and Value
            // are both set and the combined path exists.
            var asset = new AssetsManifestModel { Name = item.Name, Value = item.Value, IsDownloaded = item.IsDownloaded, LocalLocation = item.LocalLocation };
            if (!string.IsNullOrEmpty(item.LocalLocation) && !string.IsNullOrEmpty(item.Value))
            {
                var path = Path.Combine(item.LocalLocation, item.Value);
                if (System.IO.File.Exists(path))
                {
                    // The whole file is read into memory before encoding. An I/O error from
                    // ReadAllBytes propagates to the method that asked for the assets.
                    asset.AssetBase64String = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
                    // The extension without its dot, e.g. logo.png gives png; a name with no
                    // extension gives an empty string.
                    asset.FileFormat = Path.GetExtension(path).TrimStart('.');
                }
            }

            return asset;
        }

        /// <summary>
        /// Sets the status and notification flag of the client application with the message's id,
        /// then republishes the entitlement registry flags.
        /// </summary>
        public void UpdateClientAppRecord(IClientDataRepository repository, UpdateClientAppMessage message)
        {
            var application = repository.Select<ClientApplication>().FirstOrDefault(a => a.MessageId == message.MessageId);
            // An unknown id is logged as HSA-504. Nothing is then saved or republished.
            if (application == null)
            {
                LogError("HSA-504", $"No client application {message.MessageId} to update");
                return;
            }

            // Both fields are copied from the message exactly as the message gives them.
            application.ApplicationStatus = message.ApplicationStatus;
            application.NotificationDisplayed = message.NotificationDisplayed;
            repository.Update(application);
            // Called only after the changed row has been passed to Update.
            _ngaPluginNotification.NGAPluginRegistryNotification();
        }

        /// <summary>
        /// Deletes what the entitlement and guidance checks stored: client applications with their
        /// messages, guidance, notifications, downloads and installs. Then republishes the
        /// entitlement registry flags.
        /// </summary>
        public void ResetApp(IClientDataRepository repository)
        {
            // The applications are read first, because their message ids decide which Message rows
            // are removed.
            var applications = repository.Select<ClientApplication>().ToList();
            var messageIds = applications.Select(a => a.MessageId).ToList();

            // Message rows with other ids are kept. ToList fixes the set before any row in it is
            // deleted.
            foreach (var message in repository.SelectIncludes<Message>(m => m.Properties, m => m.ManifestItems).Where(m => messageIds.Contains(m.MessageId)).ToList())
            {
                (message.ManifestItems ?? new List<ManifestItem>()).ForEach(repository.Delete);
                (message.Properties ?? new List<NeonField>()).ForEach(repository.Delete);
                message.ManifestItems = null;
                message.Properties = null;
                repository.Delete(message);
            }

            // Removed from the innermost level outwards: steps, then step groups, then the
            // guidance rows.
            repository.Select<ClientApplicationGuidanceStep>().ToList().ForEach(repository.Delete);
            repository.Select<ClientApplicationGuidanceStepGroup>().ToList().ForEach(repository.Delete);
            repository.Select<ClientApplicationGuidance>().ToList().ForEach(repository.Delete);

            // Unlike the messages, these tables are emptied completely, not only of rows tied to
            // the stored applications.
            repository.Select<Notification>().ToList().ForEach(repository.Delete);
            repository.Select<Download>().ToList().ForEach(repository.Delete);
            repository.Select<Install>().ToList().ForEach(repository.Delete);
            // Applications are deleted last, after every row tied to their message ids.
            applications.ForEach(repository.Delete);

            _ngaPluginNotification.NGAPluginRegistryNotification();
        }

        #endregion Client view

        #region Session

        public void RetrieveLoginUserDetail()
        {
            // Only the user name is filled in.
            HSAInterface.SendMessage(new HsaCommunicationMessage { LoginUserDetails = new LoginUserDetails { UserName = ImpersonationHelper.GetLoggedInUser() } });
        }

        /// <summary>
        /// Asks the service manager to stop this service.
        /// </summary>
        public void StopService()
        {
            _logger?.Info(new LogMessage { Message = "Stop service requested by the client", MethodBase = MethodBase.GetCurrentMethod() });
            try
            {
                // The service name comes from LocalSettings. ServiceController.Stop sends the stop
                // request and returns without waiting for the stopped state.
                using (var serviceController = new ServiceController(LocalSettings.WindowsServiceName))
                {
                    serviceController.Stop();
                }
            }
            catch (NotImplementedException)
            {
                // Mono has no service control manager; mono-service, which hosts the service
                // there, takes SIGTERM as the stop request.
                kill(Process.GetCurrentProcess().Id, SIGTERM);
            }
        }

        private const int SIGTERM = 15;

        /// <summary>
        /// libc kill, called only from the Mono fallback in StopService.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        #endregion Session

        /// <summary>
        /// Exceptions from the action are caught and logged as HSA-500, so they do not end up on an
        /// unobserved task. The Task is not returned, so callers cannot wait for it.
        /// </summary>
        private void RunInBackground(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    LogError("HSA-500", "Error in a background client request", e);
                }
            });
        }

        private void LogError(string errCode, string message, Exception e = null)
        {
            // ErrId is a fresh Guid for each entry, so each logged error can be told apart.
            // MethodBase always names LogError, not the method that called it.
            _logger?.Error(new LogMessage
            {
                CmpName = LocalSettings.UIError,
                ErrCode = errCode,
                ErrId = Guid.NewGuid().ToString(),
                ExceptionList = e?.GetInnerExceptionMessages().ToList(),
                Message = message,
                MethodBase = MethodBase.GetCurrentMethod()
            });
        }
    }
}
