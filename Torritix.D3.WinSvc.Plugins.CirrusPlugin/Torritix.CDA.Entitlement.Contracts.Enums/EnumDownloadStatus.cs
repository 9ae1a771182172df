/*
 * Download states reported to the service, from downloading through installed.
 */
namespace Torritix.CDA.Entitlement.Contracts.Enums
{
    public enum EnumDownloadStatus
    {
        Downloading,
        Failed,
        Installing,
        InstallFailed,
        Installed
    }
}
