/*
 * Contract through which one part of a received HSA message reaches its handler;
 * HsaServerCommunicationProvider exports the implementation. The repository and the plug-in loader
 * are passed in on each call rather than held by the contract.
 */
using Torritix.D3.Core.Hsa;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.PluginManager;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Handles the parts of a message received on the HSA channel; replies go out through
    /// HSAInterface.SendMessage.
    /// </summary>
    public interface IHsaServerCommunicationProvider
    {
        void ParseNotificationMessage(IClientDataRepository repository, NotificationMessage message);

        /// <summary>
        /// The only member with a return value. The others are void and reply, if at all, through
        /// HSAInterface.SendMessage.
        /// </summary>
        HsaCommunicationMessage CheckForNotifications(IClientDataRepository repository);

        void DownloadProgressCheck(ILoader loader, IClientDataRepository repository, HsaCommunicationMessage message);

        void InitiateDownloadProcess(ILoader loader, HsaCommunicationMessage message, IClientDataRepository repository);

        void PauseDownloadProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message);

        /// <summary>
        /// Takes no repository, so it has no row to report progress from.
        /// </summary>
        void CanceDownloadProcess(ILoader loader, HsaCommunicationMessage message);

        void ResumeDownloadProcess(ILoader loader, HsaCommunicationMessage message);

        /// <summary>
        /// id is the Install row's own key, not a message id.
        /// </summary>
        void InstallProgressCheck(IClientDataRepository repository, int id);

        void InitiateInstallProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message);

        /// <summary>
        /// In the provider, this differs from InitiateInstallProcess only in starting the task even
        /// when an Install row already exists.
        /// </summary>
        void InitiateInstallAgainProcess(IClientDataRepository repository, ILoader loader, HsaCommunicationMessage message);

        void InitiateTemplateMessageProcess(IClientDataRepository repository, TemplateMessage message);

        void InitiateGuidanceMessageProcess(GuidanceMessage message);

        void InitiateOpenGuidanceTargetApplicationMessageProcess(OpenGuidanceTargetApplicationMessage message);

        void InitiateDefaultViewMessage(IClientDataRepository repository, DefaultViewMessage message);

        void PrepareClientAssetsMessage(IClientDataRepository repository, TemplateClientAssetsMessage message);

        void UpdateClientAppRecord(IClientDataRepository repository, UpdateClientAppMessage message);

        /// <summary>
        /// Removes the stored client applications and the rows tied to them.
        /// </summary>
        void ResetApp(IClientDataRepository repository);

        void RetrieveLoginUserDetail();

        void StopService();
    }
}
