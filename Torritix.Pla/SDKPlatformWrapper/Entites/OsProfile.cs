/*
 * Holds OS facts for a device, all as strings: geo id, version, SKU, UI language and the
 * out-of-box-experience completion time.
 */
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Entites
{
    [ComVisible(true)]
    public class OsProfile
    {
        public string GeoId { get; set; }

        public string OsVersion { get; set; }

        public string OSSKU { get; set; }

        public string OsLanguage { get; set; }

        /// <summary>
        /// Filled as a UTC "yyyy-MM-dd HH:mm:ss.fff" string, or left null when the registry value
        /// can't be read.
        /// </summary>
        public string OobeDate { get; set; }
    }
}
