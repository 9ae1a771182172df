/*
 * Tells a download packaged as an application from an executable.
 */
namespace Torritix.CDA.DigitalFulfillment.Contracts
{
    public enum DownloadCategory
    {
        Application,
        Executable
    }
}
