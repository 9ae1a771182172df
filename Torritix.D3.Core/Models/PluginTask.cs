using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Plugin Configuration.
    /// This is stored in the persistant config store, but exposed to the runtime configuration as well.
    /// </summary>
    [Serializable]
    public class PluginTask : Entity
    {
        /// <summary>
        /// Links this task to its Plugin through Plugin.Tasks.
        /// </summary>
        public int PluginTaskRefId { get; set; }

        public string Name { get; set; }

        public bool IsUiTask { get; set; }

        [ForeignKey("Configuration")]
        public int ConfigurationId { get; set; }

        public virtual PluginTaskConfiguration Configuration { get; set; }

        /// <summary>
        /// Last Run time is used to determine when the plugin should be run again
        /// </summary>
        public DateTime LastRunTime { get; set; }
    }
}
