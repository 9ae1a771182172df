using System.Collections.Generic;

namespace Torritix.CDA.DigitalFulfillment.Contracts
{
    /// <summary>
    /// A download the fulfilment service holds ready for the device (the members the plug-in uses).
    /// </summary>
    public class DigitalDownload
    {
        public int DigitalDownloadID { get; set; }
        public long PackageID { get; set; }
        public string TorritixDescription { get; set; }
        public string Hash { get; set; }
        public string IconURL { get; set; }
        public long Size { get; set; }
        public IEnumerable<string> DownloadLocations { get; set; }
        public List<DDInstallInstruction> InstallInstructions { get; set; }
        public DownloadCategory Category { get; set; }
    }
}
