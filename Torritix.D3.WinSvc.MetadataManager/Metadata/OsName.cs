using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the OsName metadata value
    /// </summary>
    public class OsName : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public OsName(string existingValue, IWin32Logging logger)
            : base(existingValue, true, logger)
        {

        }

        /// <summary>
        /// Queries WMI for the name of the operating system.
        /// </summary>
        /// <returns>string value representing the OS name</returns>
        protected override async Task<string> GetNewValue()
        {
            ManagementClass managClass = await Task.Run(() => new ManagementClass("Win32_OperatingSystem"));

            using (ManagementClass wmiOs = managClass)
            {
                var osName = string.Empty;

                using (ManagementObjectCollection managCollec = await Task.Run(() => wmiOs.GetInstances()))
                {
                    foreach (ManagementObject managObj in managCollec)
                    {
                        // The last instance wins. A missing caption yields null rather than an
                        // empty string.
                        osName = managObj.Properties["caption"]?.Value?.ToString().Trim();
                    }

                    // Returns an empty string only when no instances come back.
                    return osName;
                }
            }
        }
    }
}
