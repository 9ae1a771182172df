using System.Collections.Generic;
using Torritix.CDA.Entitlement.Contracts.Enums;

namespace Torritix.CDA.Entitlement.Contracts.Models
{
    /// <summary>
    /// One entitlement of the device as the fulfilment service sends it (the members the plug-in uses).
    /// </summary>
    public class EntitlementDTO
    {
        public int ID { get; set; }
        public long PackageID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string OwnerType { get; set; }
        public string Owner { get; set; }
        public string Key { get; set; }
        public List<EntitlementAttributeDTO> Attributes { get; set; }
        public EnumDownloadStatus DownloadStatus { get; set; }
    }
}
