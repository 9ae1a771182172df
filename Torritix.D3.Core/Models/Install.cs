/*
 * Persisted install job for one application. It carries the same installer fields as
 * ClientApplication (installer name, silent and interactive arguments, custom script, registry
 * key, license key, reboot flag) together with the downloaded file's location and name, its hash
 * settings, and the job's own status and progress.
 */
using System;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Install : Entity
    {
        public string MessageId { get; set; }
        public string LocalLocation { get; set; }
        public string FileName { get; set; }
        public string IconPath { get; set; }
        public string Name { get; set; }
        public string DownloadFileName { get; set; }
        public string InstallerName { get; set; }
        public string SilentCommandArgs { get; set; }
        public string InteractiveCommandArgs { get; set; }
        public string CustomScript { get; set; }
        public string RegistryKey { get; set; }
        public string LicenseKey { get; set; }
        public string Hash { get; set; }
        public bool IsSilentInstall { get; set; }
        public bool IsRebootNeeded { get; set; }
        public InstallStatus Status { get; set; }
        public int InstallProgress { get; set; }
        /// <summary>
        /// HashType, DoCheckHash and DoCheckTorritixSignature choose which integrity checks apply
        /// to the file: a hash of the stated type and a signature check, each switched on by its
        /// own flag.
        /// </summary>
        public HashType HashType { get; set; }
        public bool DoCheckHash { get; set; }
        public bool DoCheckTorritixSignature { get; set; }
        /// <summary>
        /// To track if the download was updated with DigitalDelivery
        /// True represents DigitalDelivery download is complete
        /// </summary>
        public bool DFUpdated { get; set; }
    }
}
