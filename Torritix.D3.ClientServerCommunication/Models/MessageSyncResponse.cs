/*
 * Sync response carrying a client identifier, a queued flag and an incoming-messages URI.
 */
using Torritix.D3.Core.Common;
using System;

namespace Torritix.D3.ClientServerCommunication.Models
{
    public class MessageSyncResponse : ResponseBase
    {
        public Guid ClientId;

        public bool ClientDataQueued;

        public Uri IncomingMessages;
    }
}
