using System;
using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the MotherboardId property on the parent MetadataManager object
    /// </summary>
    public class MotherboardId : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public MotherboardId(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries WMI for the serial number of the baseboard.
        /// </summary>
        /// <returns>string of the motherboard id</returns>
        protected override async Task<string> GetNewValue()
        {
            var MotherboardId = string.Empty;


            using (ManagementClass managClass = await Task.Run(() => new ManagementClass("Win32_Baseboard")))
            {
                using (ManagementObjectCollection managCollec = await Task.Run(() => managClass.GetInstances()))
                {
                    foreach (ManagementObject managObj in managCollec)
                    {
                        // The last instance wins. A null property or value leaves MotherboardId
                        // null, which is returned as is.
                        MotherboardId = managObj.Properties["SerialNumber"]?.Value?.ToString();
                    }

                    if (MotherboardId != null && MotherboardId.Contains("/"))
                    {
                        // Only the third slash-separated field is kept. For example, "A/B/C/D"
                        // gives "C".
                        if (MotherboardId.Split('/').Length >= 3)
                        {
                            MotherboardId = MotherboardId.Split('/')[2];
                        }
                        else
                        {
                            // When a value has fewer than three fields, the raw value is returned
                            // unchanged and only logged.
                            Logger?.Debug(new LogMessage { Message = "Retrieved MotherboardId (" + MotherboardId + ") is invalid", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                        }
                    }
                    else
                    {
                        // Values without a slash, and null, are returned unchanged and only
                        // logged.
                        Logger?.Debug(new LogMessage { Message = "Retrieved MotherboardId (" + MotherboardId + ") is invalid", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                    }

                    return MotherboardId;
                }
            }
        }
    }
}
