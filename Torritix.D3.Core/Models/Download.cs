using System;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// State of one file download. Hash is checked only when DoCheckHash is true, using the
    /// algorithm in HashType.
    /// </summary>
    [Serializable]
    public class Download : Entity
    {
        public string MessageId { get; set; }
        public string LocalLocation { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        public DownloadStatus Status { get; set; }
        public int DownloadProgress { get; set; }
        public string Hash { get; set; }
        public HashType HashType { get; set; }
        public bool DoCheckHash { get; set; }
        public bool DoCheckTorritixSignature { get; set; }
        /// <summary>
        /// Number of retries made so far for this download.
        /// </summary>
        public int DownloadRetries { get; set; }

        /// <summary>
        /// To track if the download was updated with DigitalDelivery
        /// True represents DigitalDelivery download is complete
        /// </summary>
        public bool DFUpdated { get; set; }
    }
}
