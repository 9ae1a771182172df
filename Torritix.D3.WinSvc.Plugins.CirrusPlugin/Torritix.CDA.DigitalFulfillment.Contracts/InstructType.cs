/*
 * The instruction kinds SetDownload reads into installer, silent arguments and key.
 */
namespace Torritix.CDA.DigitalFulfillment.Contracts
{
    public enum InstructType
    {
        SilentParameters,
        InstallPackageCommand,
        RegistryKeyPath
    }
}
