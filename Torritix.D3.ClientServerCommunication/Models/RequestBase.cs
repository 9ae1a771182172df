/*
 * Holds a client's id, version and data-center number as data-contract members for requests to
 * extend.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.D3.ClientServerCommunication.Models
{
    [DataContract]
    public class RequestBase
    {
        [DataMember]
        public Guid ClientId { get; set; }

        [DataMember]
        public string ClientVersion { get; set; }

        [DataMember]
        public int DataCenterId { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so subclasses must forward these three values
        /// through base.
        /// </summary>
        public RequestBase(Guid clientId, string clientVersion, int dataCenterId)
        {
            ClientId = clientId;
            ClientVersion = clientVersion;
            DataCenterId = dataCenterId;
        }
    }
}
