using System.Globalization;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the GeoId Metadata value
    /// </summary>
    public class GeoId : MetadataBase
    {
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
        /// Gets the GEO ID value from RegionInfo.
        /// </summary>
        /// <returns>Numeric Geo id as a string</returns>
        protected override Task<string> GetNewValue()
        {
            // RegionInfo throws on a neutral or invariant UI culture name, and nothing here
            // catches it, so the exception reaches the base class.
            return Task.FromResult(new RegionInfo(CultureInfo.CurrentUICulture.Name).GeoId.ToString());
        }
    }
}
