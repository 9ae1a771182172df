using System;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class ClientMessage.
    /// </summary>
    [Serializable]
    public class ClientMessage
    {
        /// <summary>
        ///     Gets or sets the client message identifier.
        /// </summary>
        /// <value>The client message identifier.</value>
        public Guid ClientMessageId { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ClientMessage" />  class.
        /// </summary>
        public ClientMessage()
        {
            ClientMessageId = Guid.NewGuid();
        }
    }
}
