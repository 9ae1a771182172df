using System;
using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    /// Class ClientMessageChangedMessages.
    /// </summary>
    [Serializable]
    public class ClientMessageChangedMessages
    {
        /// <summary>
        /// Gets or sets the server message statuses.
        /// </summary>
        /// <value>The server message statuses.</value>
        public List<MessageModel> ServerMessageStatuses { get; set; }
    }
}
