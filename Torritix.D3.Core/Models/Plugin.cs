/*
 * Installed plugin record whose tasks join through PluginTaskRefId on PluginTask; Name is capped
 * at 100 characters and Version at 10.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torritix.D3.Core.Models
{
    public class Plugin : Entity
    {
        //Related Foreigner key for this plugin's Configuration
        [ForeignKey("PluginTaskRefId")]
        public List<PluginTask> Tasks { get; set; }

        [MaxLength(100)]
        public string Name { get; set; }

        public string Icon { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        [MaxLength(10)]
        public string Version { get; set; }

        /// <summary>
        /// The four numeric version parts sit alongside the Version string; nothing in this type
        /// keeps them in step, so writers must update both.
        /// </summary>
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int PrivateVersion { get; set; }
        public int BuildVersion { get; set; }

        public string SupportedTemplates { get; set; }

        public string UiTemplate { get; set; }

        public bool CanBeDisabled { get; set; }

        public DateTime? InstallDate { get; set; }

        public PluginState PluginState { get; set; }
    }
}
