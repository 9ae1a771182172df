/*
 * Exports a single Plugin through MEF whose task list holds four tasks, all built from the
 * constructor's repository, logger and event sender. One task processes stored download requests.
 * The other three pause, resume or cancel downloads picked by message id.
 */
namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using Torritix.D3.Core.Logging;
    using Torritix.D3.Repository;
    using Torritix.D3.WinSvc.Controller;

    /// <summary>
    /// Class DownloadPlugin.
    /// </summary>
    [Export(typeof(Plugin))]
    public sealed class DownloadPlugin : Plugin
    {
        [ImportingConstructor]
        public DownloadPlugin(IClientDataRepository repository, IWin32Logging logger, [Import(typeof(IPlatinumEventSender))] IPlatinumEventSender platinumEventSender)
            : base(repository, logger)
        {
            this.Tasks = new List<PluginTask>
            {
                new DownloadPluginTask(repository, logger, platinumEventSender),
                new DownloadPluginPauseDownloadsTask(repository, logger, platinumEventSender),
                new DownloadPluginResumeDownloadsTask(repository, logger, platinumEventSender),
                new DownloadPluginCancelDownloadsTask(repository, logger, platinumEventSender)
            };
        }
    }
}
