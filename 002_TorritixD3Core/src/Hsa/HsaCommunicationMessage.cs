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
        public Guid MessageId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public List<Notification> Notifications { get; set; }
        public DateTime? DisplayedOn { get; set; }
    }

    public enum DownloadCommand
    {
        CheckDownloadProgress,
        Download,
        Pause,
        Cancel,
        Resume
    }

    public class DownloadMessage
    {
        public DownloadCommand DownloadCommand { get; set; }
    }

    public enum InstallCommand
    {
        CheckInstallProgress,
        Install,
        InstallAgain,
        Error
    }

    public class InstallMessage
    {
        public InstallCommand InstallCommand { get; set; }
        public int Id { get; set; }
    }

    public class TemplateMessage
    {
        public Guid MessageId { get; set; }
    }

    public class GuidanceMessage
    {
        public Guid MessageId { get; set; }
        public string AppTitle { get; set; }
        public string AppIcon { get; set; }
        public string LinkUrl { get; set; }
        public string PageTitle { get; set; }
        public string StepsListTitle { get; set; }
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
    }

    public class TemplateClientAssetsMessage
    {
    }

    public class UpdateClientAppMessage
    {
    }

    public class ResetMessage
    {
    }

    public class PlatinumMessage
    {
        public string EventName { get; set; }
        public string Message { get; set; }
    }

    public class LoginUserDetails
    {
    }

    public class StopServiceMessage
    {
        public bool IsStopService { get; set; }
    }
}
