using System;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class Configuration.
    /// </summary>
    [Serializable]
    public class Configuration
    {
        /// <summary>
        ///     Gets or sets the first run date.
        /// </summary>
        /// <value>The first run date.</value>
        public DateTime FirstRunDate { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is device registered.
        /// </summary>
        /// <value><c>true</c> if this instance is device registered; otherwise, <c>false</c>.</value>
        public bool IsDeviceRegistered { get; set; }

        /// <summary>
        ///     Gets or sets the device registration date.
        /// </summary>
        /// <value>The device registration date.</value>
        public DateTime? DeviceRegistrationDate { get; set; }

        /// <summary>
        ///     Gets or sets the shared secret.
        /// </summary>
        /// <value>The shared secret.</value>
        public string SharedSecret { get; set; }

        /// <summary>
        ///     Gets or sets the device identifier.
        /// </summary>
        /// <value>The device identifier.</value>
        public Guid? DeviceIdentifier { get; set; }

        /// <summary>
        ///     Gets or sets the client version.
        /// </summary>
        /// <value>The client version.</value>
        public string ClientVersion { get; set; }

        /// <summary>
        ///     Gets or sets the data center identifier.
        /// </summary>
        /// <value>The data center identifier.</value>
        public int DataCenterId { get; set; }

    }
}
