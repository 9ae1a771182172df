/*
 * One asset entry of a message manifest, linked to its Message through ManifestItemRefId. HashType
 * here is a plain string, unlike the HashType enum that Download and Install use.
 */
using System;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class ManifestItem : Entity
    {
        private string localLocation;
        public int ManifestItemRefId { get; set; }
        public bool IsManual { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsDownloaded { get; set; }
        public int ItemDownloadCount { get; set; }
        public string HashString { get; set; }
        public string HashType { get; set; }
        public string LocalLocation { get; set; }
        
    }
}
