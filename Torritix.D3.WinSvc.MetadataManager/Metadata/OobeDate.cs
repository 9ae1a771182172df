using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the OobeDate property on the parent MetadataManager object
    /// </summary>
    public class OobeDate : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public OobeDate(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries WMI to get the install date of the OS.
        /// </summary>
        /// <returns>string value representing the install date of the OS</returns>
        protected override async Task<string> GetNewValue()
        {
            // The class is created off the calling thread and is disposed by the using block that
            // follows.
            ManagementClass managClass = await Task.Run(() => new ManagementClass("Win32_OperatingSystem"));

            using (ManagementClass wmiOs = managClass)
            {
                var oobeDate = string.Empty;

                using (ManagementObjectCollection managCollec = await Task.Run(() => wmiOs.GetInstances()))
                {
                    foreach (ManagementObject managObj in managCollec)
                    {
                        try
                        {
                            // A missing installdate passes null to the converter, which throws.
                            // That is logged, and the previous value is kept.
                            oobeDate = ManagementDateTimeConverter.ToDateTime(managObj.Properties["installdate"]?.Value?.ToString()).ToString(CultureInfo.InvariantCulture);
                        }
                        catch (Exception Ex)
                        {
                            Logger?.Error(new LogMessage
                            {
                                CmpName = D3.Core.Constants.LocalSettings.MetaDataError,
                                ErrCode = "MTDT-151",
                                ErrId = Guid.NewGuid().ToString(),
                                Message = "Error retrieving OobeDate",
                                ExceptionList = Ex.GetInnerExceptionMessages().ToList(),
                                MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                            });
                        }
                    }

                    // Returns an empty string if every instance failed to convert or there were
                    // none.
                    return oobeDate;
                }
            }
        }
    }
}
