namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    /// Class ManifestItem.
    /// </summary>
    public class ManifestItem
    {
        /// <summary>
        /// Gets or sets the manifest item reference identifier.
        /// </summary>
        /// <value>The manifest item reference identifier.</value>
        public int ManifestItemRefId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is manual.
        /// </summary>
        /// <value><c>true</c> if this instance is manual; otherwise, <c>false</c>.</value>
        public bool IsManual { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is downloaded.
        /// </summary>
        /// <value><c>true</c> if this instance is downloaded; otherwise, <c>false</c>.</value>
        public bool IsDownloaded { get; set; }

        /// <summary>
        /// Gets or sets the item download count.
        /// </summary>
        /// <value>The item download count.</value>
        public int ItemDownloadCount { get; set; }

        /// <summary>
        /// Gets or sets the hash string.
        /// </summary>
        /// <value>The hash string.</value>
        public string HashString { get; set; }

        /// <summary>
        /// Gets or sets the type of the hash.
        /// </summary>
        /// <value>The type of the hash.</value>
        public string HashType { get; set; }

        /// <summary>
        /// Gets or sets the local location.
        /// </summary>
        /// <value>The local location.</value>
        public string LocalLocation { get; set; }
    }
}
