/*
 * Identifies a client application by key, device-application GUID and version string.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.MessageClient
{
    [ComVisible(true)]
    public class ApplicationProfile
    {
        public string ApplicationKey { get; set; }
        public Guid DeviceApplicationId { get; set; }

        public string ApplicationVersion { get; set; }
    }
}
