/*
 * Registers the garbage-collection plugin for MEF discovery as a Plugin export, and gives it a
 * single scheduled task: the repository cleanup task.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Plugins.GarbageCollectionPlugin
{
    [Export(typeof(Plugin))]
    public sealed class GarbageCollectionPlugin : Plugin
    {
        [ImportingConstructor]
        public GarbageCollectionPlugin(IClientDataRepository repository, IWin32Logging logger) :
            base(repository, logger)
        {
            // The plugin and its task share the same injected repository and logger.
            Tasks = new List<PluginTask>()
            {
                new GarbageCollectionPluginRepositoryCleanupTask(repository, logger)
            };
        }
    }
}
