/*
 * Persisted record of an installed application with its name, version and install date; Name and
 * Version are capped at 45 characters, and each record is tied to one ClientConfiguration through
 * ClientConfigurationId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Application : Entity
    {
        [MaxLength(45)]
        public string Name { get; set; }
        [MaxLength(45)]
        public string Version { get; set; }
        public DateTime InstallDate { get; set; }

        [ForeignKey("ClientConfiguration")]
        public int ClientConfigurationId { get; set; }
        public virtual ClientConfiguration ClientConfiguration { get; set; }
        public int? UILauncherCount { get; set; }
    }
}
