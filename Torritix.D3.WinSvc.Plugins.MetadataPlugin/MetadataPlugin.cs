using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.MetadataManager;

namespace Torritix.D3.WinSvc.Plugins.MetadataPlugin
{
    /// <summary>
    /// MetadataPlugin class to call Metadata Task.
    /// </summary>
    [Export(typeof(Plugin))]
    public sealed class MetadataPlugin : Plugin
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPlugin"/> class. 
        /// </summary>
        /// <param name="repository">repository.</param>
        /// <param name="logger">logger</param>
        /// <param name="metadataManager">metadataManager.</param>
        [ImportingConstructor]
        public MetadataPlugin(
            IClientDataRepository repository, IWin32Logging logger, MetadataManagerBase metadataManager)
            : base(repository, logger)
        {
            // The plugin runs only the tasks in this list; the same repository, logger and
            // metadata manager are handed to its single task.
            Tasks = new List<PluginTask>
            {
                new MetadataPluginTask(repository, logger, metadataManager),
            };
        }
    }
}
