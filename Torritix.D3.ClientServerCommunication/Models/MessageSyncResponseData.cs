/*
 * Plain classes for Json.NET to fill: a wrapper whose Value list holds rows, each keyed by
 * PartitionKey and RowKey.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    // serialization class
    internal class MessageSyncResponseData
    {        
        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Held as raw text, not as a ServerMessageEnvelope object.
        /// </summary>
        public string ServerMessageEnvelope { get; set; }
    }

    // serialization class
    internal class MessageSyncResponseDataWrapper
    {      
        public List<MessageSyncResponseData> Value { get; set; }
    }
}
