/*
 * Defines the message that HSAInterface serializes to XML and sends over the HSA pipe, and the
 * part types it can carry. HsaCommunicationMessage is a set of optional parts: a sender fills the
 * ones it needs and leaves the rest null. The part classes are plain settable properties that hold
 * data and no logic. On the receiving side HSAInterface passes the raw XML text on, so turning it
 * back into these types is left to the event's handler.
 */
using System;
using System.Collections.Generic;
using Torritix.D3.Core.Models;

namespace Torritix.D3.Core.Hsa
{
    /// <summary>
    /// One message on the HSA channel (XML). Each part is optional; a receiver handles every part
    /// that is present.
    /// </summary>
    public class HsaCommunicationMessage
    {
        /// <summary>
        /// A part that is null is not sent, so a single message can carry several requests at once
        /// or none at all.
        /// </summary>
        public IsAliveMessage IsAliveMessage { get; set; }
        public NotificationMessage NotificationMessage { get; set; }
        public DownloadMessage DownloadMessage { get; set; }
        public InstallMessage InstallMessage { get; set; }
        public TemplateMessage TemplateMessage { get; set; }
        public GuidanceMessage GuidanceMessage { get; set; }
        public OpenGuidanceTargetApplicationMessage OpenGuidanceTargetApplicationMessage { get; set; }
        public DefaultViewMessage DefaultViewMessage { get; set; }
        public TemplateClientAssetsMessage TemplateClientAssetsMessage { get; set; }
        public UpdateClientAppMessage UpdateClientAppMessage { get; set; }
        public ResetMessage ResetMessage { get; set; }
        public PlatinumMessage PlatinumMessage { get; set; }
        public LoginUserDetails LoginUserDetails { get; set; }
        public StopServiceMessage StopServiceMessage { get; set; }
    }

    public class IsAliveMessage
    {
        public string Message { get; set; }
    }

    public class NotificationMessage
    {
        /// <summary>
        /// Names the notification. Nullable DisplayedOn lets a message leave the display time unset
        /// instead of sending DateTime.MinValue.
        /// </summary>
        public Guid MessageId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public List<Notification> Notifications { get; set; }
        public DateTime? DisplayedOn { get; set; }
    }

    /// <summary>
    /// CheckDownloadProgress is the first member and so the enum's default value 0. A
    /// DownloadMessage whose command is never set therefore asks for progress.
    /// </summary>
    public enum DownloadCommand
    {
        CheckDownloadProgress,
        Download,
        Pause,
        Cancel,
        Resume
    }

    /// <summary>
    /// A command for the download of the client application with MessageId; replies carry the
    /// download's Status and DownloadProgress.
    /// </summary>
    public class DownloadMessage
    {
        public DownloadCommand DownloadCommand { get; set; }
        public Guid MessageId { get; set; }
        public DownloadStatus Status { get; set; }
        /// <summary>
        /// An int that stays 0 unless the sender sets it.
        /// </summary>
        public int DownloadProgress { get; set; }
    }

    /// <summary>
    /// As with DownloadCommand, the first member, CheckInstallProgress, is the default, so an
    /// InstallMessage without a command set is a progress check.
    /// </summary>
    public enum InstallCommand
    {
        CheckInstallProgress,
        Install,
        InstallAgain,
        Error
    }

    /// <summary>
    /// Install and InstallAgain name the client application by MessageId; replies carry the
    /// Install row's Id, which progress checks name.
    /// </summary>
    public class InstallMessage
    {
        public InstallCommand InstallCommand { get; set; }
        /// <summary>
        /// Zero, the int default, until a reply fills it in.
        /// </summary>
        public int Id { get; set; }
        public Guid MessageId { get; set; }
        public InstallStatus Status { get; set; }
        public int InstallProgress { get; set; }
    }

    public class TemplateMessage
    {
        public Guid MessageId { get; set; }
        public MessageTemplate MessageTemplate { get; set; }
        /// <summary>
        /// Properties and Assets are lists that are null unless the sender creates them, so a
        /// reader has to allow for null as well as empty.
        /// </summary>
        public List<UIProperty> Properties { get; set; }
        public List<AssetsManifestModel> Assets { get; set; }
    }

    public class GuidanceMessage
    {
        public Guid MessageId { get; set; }
        public string AppTitle { get; set; }
        public string AppIcon { get; set; }
        public string LinkUrl { get; set; }
        public string PageTitle { get; set; }
        public string StepsListTitle { get; set; }
        /// <summary>
        /// Two levels deep: each group has a Description and its own ordered list of steps, and
        /// each step holds only its text.
        /// </summary>
        public List<GuidanceStepGroup> StepGroups { get; set; }
    }

    public class GuidanceStepGroup
    {
        public string Description { get; set; }
        public List<GuidanceStep> Steps { get; set; }
    }

    public class GuidanceStep
    {
        public string Text { get; set; }
    }

    public class OpenGuidanceTargetApplicationMessage
    {
        public Guid MessageId { get; set; }
    }

    public class DefaultViewMessage
    {
        /// <summary>
        /// Carries whole PluginModel objects, so everything they hold goes into the XML.
        /// </summary>
        public List<PluginModel> Plugins { get; set; }
    }

    public class TemplateClientAssetsMessage
    {
        /// <summary>
        /// Each ClientApplicationModel is sent whole.
        /// </summary>
        public List<ClientApplicationModel> ClientApplications { get; set; }
    }

    /// <summary>
    /// The new state of the client application with MessageId.
    /// </summary>
    public class UpdateClientAppMessage
    {
        public Guid MessageId { get; set; }
        public ClientApplicationStatus ApplicationStatus { get; set; }
        /// <summary>
        /// False unless the sender sets it.
        /// </summary>
        public bool NotificationDisplayed { get; set; }
    }

    /// <summary>
    /// Has no fields: its presence as a non-null part is the whole request, so a sender must assign
    /// an empty instance.
    /// </summary>
    public class ResetMessage
    {
    }

    public class PlatinumMessage
    {
        /// <summary>
        /// Two free strings whose meaning is left to the receiver.
        /// </summary>
        public string EventName { get; set; }
        public string Message { get; set; }
    }

    public class LoginUserDetails
    {
        public string UserName { get; set; }
    }

    public class StopServiceMessage
    {
        /// <summary>
        /// False unless the sender sets it, so an instance sent without setting it carries false.
        /// </summary>
        public bool IsStopService { get; set; }
    }
}
