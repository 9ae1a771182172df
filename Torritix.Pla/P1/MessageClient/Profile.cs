using Torritix.Pla.SDKPlatformWrapper.Entites;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// The saved device profile (profile.xml) and when it was built.
    /// </summary>
    public class Profile
    {
        public DeviceProfile Device { get; set; }

        public string lastSavedDateTime { get; set; }
    }
}
