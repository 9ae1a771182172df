using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the Uuid property on the parent MetadataManager object
    /// </summary>
    public class Uuid : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public Uuid(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries WMI to get the UUID of a system.
        /// </summary>
        /// <returns>string value representing the UUD of the system under examination</returns>
        protected override async Task<string> GetNewValue()
        {
            var Uuid = string.Empty;

            ManagementClass managClass = await Task.Run(() => new ManagementClass("Win32_ComputerSystemProduct"));

            using (ManagementClass mc = managClass)
            {
                using (ManagementObjectCollection managColl = await Task.Run(() => mc.GetInstances()))
                {
                    foreach (ManagementObject managObj in managColl)
                    {
                        // The last instance wins. The value is not trimmed or validated, and a
                        // missing property yields null.
                        Uuid = managObj.Properties["UUID"]?.Value?.ToString();
                    }
                    return Uuid;
                }
            }
        }
    }
}
