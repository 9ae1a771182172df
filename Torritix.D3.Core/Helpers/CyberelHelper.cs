/*
 * Reports whether the machine's vendor, read through a WMI query of Win32_ComputerSystemProduct,
 * equals one fixed name, ignoring case.
 */
using System.Management;

namespace Torritix.D3.Core.Helpers
{
    public static class CyberelHelper
    {
        /// <summary>
        /// Detects whether the device is an Cyberel by querying system product metadata for "Cyberel" value.
        /// </summary>
        /// <returns>true/false</returns>
        public static bool IsCyberel()
        {
            bool isCyberel = false;
            var cyberelCheckString = "CYBEREL";
            string wmiScopePath = "root\\CIMV2";
            string query = "Select * from Win32_ComputerSystemProduct";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScopePath, query))
            {
                // Every returned product row is checked, so a match in any row gives true, and no
                // rows or no match leaves the result false.
                foreach (var caption in searcher.Get())
                {
                    var vendor = caption["Vendor"].ToString().ToUpperInvariant();

                    // The vendor is upper-cased first, so any casing matches, but the comparison
                    // is otherwise exact: surrounding spaces or extra words do not match.
                    if (vendor == cyberelCheckString)
                    {
                        isCyberel = true;
                    }
                }
            }

            return isCyberel;
        }
    }
}
