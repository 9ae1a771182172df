using System;
using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the LineOfBusiness metadata value
    /// </summary>
    public class LineOfBusiness : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public LineOfBusiness(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries WMI for the LineOfBusiness device type. This is based on the Platform name and includes all Torritix family types
        /// such as Precision, Alienware, Latitude, Optiplex, Torritix(Catchall) and Unknown
        /// </summary>
        /// <returns>Retrieved string value as a result of the query</returns>
        protected override async Task<string> GetNewValue()
        {
            using (ManagementObjectSearcher searcher = await Task.Run(() => new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem")))
            {
                var PlatformName = string.Empty;
                var Family = string.Empty;

                using (var computerSystemObject = await Task.Run(() => searcher.Get()))
                {
                    foreach (ManagementObject managementObject in computerSystemObject)
                    {
                        // With several instances, the last one wins. A null Model becomes empty,
                        // and an empty model falls through to "Unknown".
                        PlatformName = managementObject["Model"]?.ToString().Trim() ?? string.Empty;
                    }

                    // The checks are ordinal and case-sensitive, and the first match wins. Only
                    // the Optiplex test ignores case, so "OptiPlex 7010" still maps to "Optiplex".
                    if (PlatformName.Contains("Precision"))
                    {
                        Family = "Precision";
                    }
                    else if (PlatformName.IndexOf("Optiplex", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Family = "Optiplex";
                    }
                    else if (PlatformName.Contains("Latitude") || PlatformName.Contains("Vostro"))
                    {
                        // Vostro models are reported under the Latitude family.
                        Family = "Latitude";
                    }
                    else if (PlatformName.Contains("Inspiron"))
                    {
                        Family = "Inspiron";
                    }
                    else if (PlatformName.Contains("XPS"))
                    {
                        Family = "XPS";
                    }
                    else if (PlatformName.Contains("Venue"))
                    {
                        Family = "Venue";
                    }
                    else if (PlatformName.Contains("Alienware"))
                    {
                        Family = "Alienware";
                    }
                    else if (PlatformName.Contains("Aurora"))
                    {
                        Family = "Aurora";
                    }
                    else if (PlatformName.Contains("Torritix"))
                    {
                        // The catch-all keeps the full model text instead of a family label.
                        Family = PlatformName;
                    }
                    else
                    {
                        Family = "Unknown";
                    }
                }

                return Family;
            }
        }
    }
}
