/*
 * Registers the install functionality as a MEF-exported Plugin whose one task is an
 * InstallPluginTask built from the injected repository, logger and event sender.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;

namespace Torritix.D3.WinSvc.Plugins.InstallPlugin
{
    [Export(typeof(Plugin))]
    public sealed class InstallPlugin : Plugin
    {
        /// <summary>
        /// MEF supplies all three constructor arguments from its container when it composes this
        /// plugin.
        /// </summary>
        [ImportingConstructor]
        public InstallPlugin(IClientDataRepository repository, IWin32Logging logger,
            [Import(typeof(IPlatinumEventSender))] IPlatinumEventSender platinumEventSender)
            : base(repository, logger)
        {
            Tasks = new List<PluginTask> {new InstallPluginTask(repository, logger, platinumEventSender)};
        }
    }
}
