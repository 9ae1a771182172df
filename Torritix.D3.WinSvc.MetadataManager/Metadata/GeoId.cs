using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the GeoId Metadata value
    /// </summary>
    public class GeoId : MetadataBase
    {
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoClass);

        private const int GEOCLASS_NATION = 16;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public GeoId(string existingValue, IWin32Logging logger)
            : base(existingValue, true, logger)
        {

        }

        /// <summary>
        /// Gets the GEO ID value from the user's location setting.
        /// </summary>
        /// <returns>Numeric Geo id as a string</returns>
        protected override Task<string> GetNewValue()
        {
            return Task.FromResult(GetUserGeoID(GEOCLASS_NATION).ToString());
        }
    }
}
