using System;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Per-device registration state. SharedSecret and DeviceIdentifier stay null until the device
    /// registers.
    /// </summary>
    [Serializable]
    public class ClientConfiguration : Entity
    {
        public DateTime FirstRunDate { get; set; }

        /// <summary>
        /// flag to track device registration with cirrus
        /// </summary>
        public bool IsDeviceRegistered { get; set; }

        /// <summary>
        /// When was device registered with cirrus.
        /// </summary>
        public DateTime? DeviceRegistrationDate { get; set; }

        /// <summary>
        /// All communication for a device is encrypted using SharedSecret.
        /// </summary>
        public string SharedSecret { get; set; }

        /// <summary>
        /// Key for all communication - stored encrypted in configuration collection
        /// </summary>
        public Guid? DeviceIdentifier { get; set; }

        /// <summary>
        /// Identifies the data center the device talks to.
        /// </summary>
        public int DataCenterId { get; set; }
    }
}
