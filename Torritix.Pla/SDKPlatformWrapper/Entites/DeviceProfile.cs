/*
 * Describes a device by serial number, service tag, manufacturer and model, with a nested OS
 * profile and a free-form list of key/value metadata.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Entites
{
    [ComVisible(true)]
    public class DeviceProfile
    {
        public string SerialNumber { get; set; }

        public string ServiceTag { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public OsProfile OsProfile { get; set; }

        /// <summary>
        /// A list of pairs rather than a dictionary, so duplicate keys can coexist.
        /// </summary>
        public List<KeyValuePair<string, string>> Metadata { get; set; }
    }
}
