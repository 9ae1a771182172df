using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the PlatformName metadata value
    /// </summary>
    public class PlatformName : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public PlatformName(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries WMI to get the model type of device being examined, such as OptiPlex 7010.
        /// </summary>
        /// <returns>String representing the model of device</returns>
        protected override async Task<string> GetNewValue()
        {
            // This runs the same query as LineOfBusiness, so both see the same Model text.
            using (ManagementObjectSearcher searcher = await Task.Run(() => new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem")))
            {
                var platformName = string.Empty;

                using (ManagementObjectCollection computerSystemObject = await Task.Run(() => searcher.Get()))
                {
                    foreach (ManagementObject managementObject in computerSystemObject)
                    {
                        // With several instances, the last one wins. A null Model becomes an empty
                        // string, so null is never returned.
                        platformName = managementObject["Model"]?.ToString().Trim() ?? string.Empty;
                    }

                    return platformName;
                }
            }
        }
    }
}
