using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.Models
{
    public class ClientApplicationModel 
    {
        public ClientApplicationModel()
        {
            // Assets starts as an empty list, so callers can add to it without a null check.
            Assets = new List<AssetsManifestModel>();
        }

        /// <summary>
        /// Provided only on Execute
        /// </summary>
        public Guid MessageId { get; set; }

        /// <summary>
        /// Like ClientApplication, but without the install scripts, registry key, hash and error
        /// flag, and with the manifest assets added.
        /// </summary>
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
        /// 
        /// </summary>
        public string DownloadFileName { get; set; }
        /// <summary>
        /// Url to use to download.
        /// </summary>
        public string DownloadFileUrl { get; set; }

        /// <summary>
        /// Name of the installer file. It is kept apart from DownloadFileName.
        /// </summary>
        public string InstallerName { get; set; }

        /// <summary>
        /// License Key required for installing. Applies to Interactive and Silent Installation
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        ///  [false|true] if Silent installation
        /// </summary>
        public bool IsSilentInstall { get; set; }

        /// <summary>
        /// [false|true] True if an Reboot is required after installation is Complete(250 value received from OCA)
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

        /// <summary>
        /// Provided only on execute
        /// </summary>
        public List<AssetsManifestModel> Assets { get; set; }

    }
}
