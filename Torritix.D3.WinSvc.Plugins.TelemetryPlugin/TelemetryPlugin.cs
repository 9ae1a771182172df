/*
 * MEF-exported plugin whose only task is a TelemetryPluginTask, given a PlatinumFactory built from
 * the plugin's Repository and Logger so the task can create Platinum instances.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    [Export(typeof(Plugin))]
    public sealed class TelemetryPlugin : Plugin
    {
        [ImportingConstructor]
        public TelemetryPlugin(IClientDataRepository repository, IWin32Logging logger)
           : base(repository, logger)
        {
            Tasks = new List<PluginTask>
                    {
                        new TelemetryPluginTask(repository, logger, new PlatinumFactory(Repository, Logger))
                    };
        }
    }
}
