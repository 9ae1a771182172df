using System;
using System.ComponentModel.DataAnnotations;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// This is stored in the persistant config store, but exposed to the runtime configuration as well.
    /// </summary>
    [Serializable]
    public class Settings : Entity
    {
        //Plugin Identifier
        public int PluginId { get; set; }
        public string Header { get; set; }
        public string Subheader { get; set; }
        public bool ShowSubheader { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The data type is kept as raw text and is not parsed into the DataType enum.
        /// </summary>
        public string DataType { get; set; }
    }
}
