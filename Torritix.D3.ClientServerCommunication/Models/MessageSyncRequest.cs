/*
 * Carries a client's identity, passed whole to RequestBase, plus optional change reports and two
 * strings. Because the class is a data contract, DataContractSerializer serializes only the
 * members marked DataMember.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.D3.ClientServerCommunication.Models
{
    [DataContract, Serializable]
    public class MessageSyncRequest : RequestBase
    {
        /// <summary>
        /// Sets only the identity, so every change report and both strings start null.
        /// </summary>
        public MessageSyncRequest(Guid clientId, string clientVersion, int dataCenterId) : base(clientId, clientVersion, dataCenterId)
        {
        }

        /// <summary>
        /// Marked obsolete but still a DataMember, so it is still serialized.
        /// </summary>
        [DataMember]
        [Obsolete("Features are not an abstraction supported in Phase 1. Use the ClientMessageInstalledPlugins to inspect supported MessageTemplates. Consider deleting this property.")]
        public ClientMessageChangedFeatures ChangedFeaturesMessage { get; set; }

        [DataMember]
        public ClientMessageChangedMetadata ChangedMetadataMessage { get; set; }

        [DataMember]
        public ClientMessageChangedMessages ServerMessageStatusesMessage { get; set; }

        [DataMember]
        public ClientMessageChangedPlugins InstalledPlugInsMessage { get; set; }

        [DataMember]
        public ClientMessageChangedErrors NewErrorsMessage { get; set; }

        [DataMember]
        public string RandomString { get; set; }

        [DataMember]
        public string Hash { get; set; }
    }
}
