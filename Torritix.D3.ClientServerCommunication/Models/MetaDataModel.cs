/*
 * Pairs a field with a scope and a change flag.
 */
namespace Torritix.D3.ClientServerCommunication.Models
{
    using Core;
    using Core.Models;
    using System;

    [Serializable]
    public class MetadataModel
    {        
        public NeonField Field { get; set; }
        
        public bool ValueHasChanged { get; set; }

        public MetadataScope Scope { get; set; }

        public bool Equals(MetadataModel metaData)
        {
            // Ignores ValueHasChanged, and both metaData and Field must not be null.
            return this.Scope == metaData.Scope && this.Field.Equals(metaData.Field);
        }
    }
}
