using System;
using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class ClientMessageChangedMetadata.
    /// </summary>
    [Serializable]
    public class ClientMessageChangedMetadata : ClientMessage
    {
        /// <summary>
        ///     Gets or sets the metadata changes.
        /// </summary>
        /// <value>The metadata changes.</value>
        public List<MetadataModel> MetadataChanges { get; set; }
    }
}
