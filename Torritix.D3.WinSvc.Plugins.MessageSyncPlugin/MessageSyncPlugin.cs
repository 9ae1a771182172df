/*
 * Exports the message sync plugin to MEF as a Plugin. Its importing constructor receives the
 * repository and logger, and it registers one MessageSyncPluginTask that shares both.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Security;
using Torritix.D3.WinSvc.Plugins;

namespace Torritix.D3.WinSvc.Plugins.MessageSyncPlugin
{
    [Export(typeof(Plugin))]
    public sealed class MessageSyncPlugin : Plugin
    {
        [ImportingConstructor]
        public MessageSyncPlugin(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            Tasks = new List<PluginTask>
            {
                new MessageSyncPluginTask(repository, logger)
            };
        }
    }
}
