using System;

namespace Torritix.D3.Core.Models
{
    /// The local inventory for what is installed based on
    /// the registration for a target application.
    [Serializable]
    public class ClientApplication : Entity
    {
        /// <summary>
        /// Links this inventory entry to the message that delivered it.
        /// </summary>
        public Guid MessageId { get; set; }

        public string IconPath { get; set; }

        /// <summary>
        /// Application name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Installed version. NULL if not installed.
        /// </summary>
        public string InstallVersion { get; set; }

        /// <summary>
        /// Pending version to download or install
        /// </summary>
        public string PendingVersion { get; set; }

        /// <summary>
        /// Install date. NULL if not installed
        /// </summary>
        public DateTime? InstallDate { get; set; }

        /// <summary>
        /// Full path to file on disk
        /// Used by Agents and UILauncher.
        /// Populated by AITs, RUs
        /// </summary>
        public string LocalLocation { get; set; }

        /// <summary>
        /// Filename to use when downloading,
        /// PendingVersion is appended to name, separated by Dash (-Ver#).
        /// Can provide during download or the coreservice will build it for you using the target name and pending version
        /// </summary>
        public string DownloadFileName { get; set; }
        /// <summary>
        /// Url to use to download.
        /// </summary>
        public string DownloadFileUrl { get; set; }

        /// <summary>
        /// Name of the installer that is run after the download finishes.
        /// </summary>
        public string InstallerName { get; set; }

        /// <summary>
        /// Silent Command Arguements
        /// </summary>
        public string SilentCommandArgs { get; set; }

        /// <summary>
        /// Interactive Command Arguements
        /// </summary>
        public string InteractiveCommandArgs { get; set; }

        /// <summary>
        /// Custom Script (.bat or .ps1)
        /// </summary>
        public string CustomScript { get; set; }

        /// <summary>
        /// Installer Registry Key Lookup
        /// </summary>
        public string RegistryKey { get; set; }

        /// <summary>
        /// License Key required for installing. Applies to Interactive and Silent Installation
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Hash for binary file
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Boolean value indicating whether the application is in error state or not
        /// </summary>
        public bool IsInError { get; set; }

        /// <summary>
        ///  [false|true] if Silent installation
        /// </summary>
        public bool IsSilentInstall { get; set; }

        /// <summary>
        /// [false | true] True if an Reboot is required after installation is complete
        /// </summary>
        public bool IsRebootNeeded { get; set; }

        /// <summary>
        /// Status of the application.
        /// </summary>
        public ClientApplicationStatus ApplicationStatus { get; set; }

        /// <summary>
        /// True to indicate if the Notification is viewed.
        /// </summary>
        public bool NotificationDisplayed { get; set; }
    }
}
