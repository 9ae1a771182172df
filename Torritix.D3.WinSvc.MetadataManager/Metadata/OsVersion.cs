using System;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the OsVersion metadata value
    /// </summary>
    public class OsVersion : MetadataBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public OsVersion(string existingValue, IWin32Logging logger)
            : base(existingValue, true, logger)
        {

        }

        /// <summary>
        /// Gets the operating system version
        /// </summary>
        /// <returns>Operating system version, as a string</returns>
        protected override async Task<string> GetNewValue()
        {
            // The method has no await, so it completes synchronously.
            Version os = Environment.OSVersion.Version;
            // The format always has four numeric parts. For example, "10.0.19045.0".
            return os == null ? string.Empty : string.Format("{0}.{1}.{2}.{3}", os.Major, os.Minor, os.Build, os.Revision);
        }
    }
}
