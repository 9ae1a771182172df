using Torritix.D3.Core.Models;
using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class ClientMessageChangedPlugins.
    /// </summary>
    public class ClientMessageChangedPlugins
    {
        /// <summary>
        ///     Gets or sets the plugins.
        /// </summary>
        /// <value>The plugins.</value>
        public List<PluginModel> InstalledPlugIns { get; set; }
    }
}
