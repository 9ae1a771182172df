using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the ServiceTag property on the parent MetadataManager object
    /// </summary>
    public class ServiceTag : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public ServiceTag(string existingValue, IWin32Logging logger)
            : base(existingValue, false, logger)
        {

        }

        /// <summary>
        /// Queries various WMI classes and properties until it finds a valid service tag.
        /// </summary>
        /// <returns>string value representing the service tag on the system under examination</returns>
        protected override async Task<string> GetNewValue()
        {
            // Each query overwrites this value. If no source passes validation, the value from the
            // last source tried is returned, which may be null or invalid.
            var TorritixServiceTag = string.Empty;

            // Order of query execution is important as “Win32_ComputerSystemProduct” sometimes returns 30 zeros as serial number
            Dictionary<string, string> WmiClassPropertynameCollection = new Dictionary<string, string>()
            {
                { "Win32_Bios", "Serialnumber" },
                { "Win32_ComputerSystemProduct", "IdentifyingNumber" },
                { "Win32_SystemEnclosure", "SerialNumber" },
                { "Win32_Baseboard", "SerialNumber" }
            };

            // The key order is relied on to decide query priority.
            var keys = WmiClassPropertynameCollection.Keys.ToList();

            for (int index = 0; index < keys.Count; index++)
            {
                // Validation happens before each query, so the loop stops as soon as an earlier
                // source produced a valid tag.
                if (this.IsServiceTagValid(TorritixServiceTag))
                {
                    break;
                }

                var key = keys[index];

                Logger?.Debug(new LogMessage { Message = "Using " + key + " class, " + WmiClassPropertynameCollection[key] + " property", MethodBase = MethodBase.GetCurrentMethod() });

                // A lambda cannot capture a ref parameter, but it can capture this local, which is
                // then passed by ref.
                await Task.Run(() => this.QueryWmi(key, WmiClassPropertynameCollection[key], ref TorritixServiceTag));

                if (TorritixServiceTag != null && key == "Win32_Baseboard" && TorritixServiceTag.Contains("/"))
                {
                    // The baseboard serial keeps only its second slash-separated field. For
                    // example, "X/ABC1234/Y" gives "ABC1234".
                    TorritixServiceTag = TorritixServiceTag.Split('/')[1];
                }
            }

            return TorritixServiceTag;
        }

        /// <summary>
        /// Queries WMI. Attempts to locate the service tag property of a device via WMI.
        /// </summary>
        /// <param name="wmiClass">WMI class</param>
        /// <param name="wmiPropertyName">WMI property</param>
        /// <param name="torritixServiceTag">A ref string object representation the Torritix Service Tag of the device.
        /// This service tag value is set within the body of the method and does not need to be passed to the caller</param>
        private void QueryWmi(string wmiClass, string wmiPropertyName, ref string torritixServiceTag)
        {
            using (ManagementClass managClass = new ManagementClass(wmiClass))
            {
                using (ManagementObjectCollection managObj = managClass.GetInstances())
                {
                    foreach (ManagementObject managementObject in managObj)
                    {
                        // The last instance wins, and a missing property yields null.
                        torritixServiceTag = managementObject.Properties[wmiPropertyName]?.Value?.ToString().Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Determines if a service tag is valid.
        /// It fails validation if it is null, empty, has a length larger than 7 characters, or contains non-alphanumeric characters
        /// </summary>
        /// <param name="serviceTag">String value of a service tag</param>
        /// <returns>True if the service tag is valid, false otherwise</returns>
        private bool IsServiceTagValid(string serviceTag)
        {
            // The * quantifier also matches an empty string, which the whitespace check already
            // rejects.
            Regex regex = new Regex("^[a-zA-Z0-9]*$");

            // A valid tag is 1 to 7 ASCII letters or digits, so a 30-character run of zeros fails.
            if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag) || serviceTag.Length > 7 || !regex.IsMatch(serviceTag))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
