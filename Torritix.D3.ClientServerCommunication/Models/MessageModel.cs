using Torritix.D3.Core;
using System;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class MessageModel.
    /// </summary>
    public class MessageModel
    {
        /// <summary>
        ///     Gets or sets the message identifier.
        /// </summary>
        /// <value>The message identifier.</value>
        public Guid MessageId { get; set; }

        /// <summary>
        ///     Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public ServerMessageStatus Status { get; set; }
    }
}
