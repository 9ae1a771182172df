/*
 * Pauses downloads named by message id when the task is triggered. ExecuteTask wraps
 * PauseDownloads, logs any exception as DWNLDPGN-392 and returns an empty RulesetResult.
 * PauseDownloads expects a List<Guid> under the MessageId parameter. It selects the repository
 * rows in DownloadInProgress or Active with a matching MessageId and passes them to a new
 * DownloadManager to pause.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;

namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    public sealed class DownloadPluginPauseDownloadsTask : PluginTask
    {
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public DownloadPluginPauseDownloadsTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        : base(repository, logger)
        {
            // Uses the same unscheduled default configuration as the cancel and resume tasks.
            this.DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            this.DefaultConfiguration.ExecutingInterval = null;
            this.DefaultConfiguration.MinimumMessageSyncInterval = null;
            this._platinumEventSender = platinumEventSender;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // Returned unchanged if PauseDownloads throws.
            RulesetResult result = new RulesetResult();

            try
            {
                result = await PauseDownloads(context).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.DownloadPluginError,
                    ErrCode = "DWNLDPGN-392",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error in DownloadPluginPauseDownloadsTask. " + e.Message,
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            return result;
        }

        /// <summary>
        /// Pause downloads.
        /// </summary>
        public async Task<RulesetResult> PauseDownloads(PluginContext context)
        {
            // Throws instead of returning, so a null context ends up in ExecuteTask's DWNLDPGN-392
            // log.
            if (context == null)
            {
                throw new System.ArgumentNullException("PluginContext is null");
            }

            RulesetResult result = new RulesetResult();
            List<Download> downloads = new List<Download>();

            // A value that is not a List<Guid> makes this cast throw InvalidCastException, which
            // ExecuteTask logs.
            List<Guid> messageIdList = (List<Guid>)context.Parameters["MessageId"];

            // There is nothing to look up, so the empty result is returned without any logging.
            if (messageIdList.Count == 0)
            {
                return result;
            }

            downloads = await GetDownloadsInProgress(messageIdList).ConfigureAwait(false);

            if (downloads.Count == 0)
            {
                // The Info log is wrapped so that a logging failure cannot turn an empty match
                // into an error. The empty result is returned either way.
                try
                {
                    this.Logger.Info(new LogMessage
                    {
                        Message = "Repository has no download requests that can be paused",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }
                catch (Exception)
                {
                }
                
                return result;
            }

            // The pausing itself is delegated, and any exception from DownloadManager propagates
            // to ExecuteTask.
            var dm = new DownloadManager(this.Repository, this.Logger, this._platinumEventSender);
            result = await dm.PauseDownloads(downloads).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Loads all Download rows and filters them in memory. The result is always a new list, so
        /// an empty match gives Count 0 rather than null, which PauseDownloads relies on.
        /// </summary>
        private async Task<List<Download>> GetDownloadsInProgress(List<Guid> messageIdList)
        {
            // Only rows in DownloadInProgress or Active are matched, and every row's MessageId must parse as
            // a GUID.
            return (await this.Repository.SelectAsync<Download>().ConfigureAwait(false)).Where(
                m =>
                    (m.Status == DownloadStatus.DownloadInProgress || m.Status == DownloadStatus.Active) && messageIdList.Contains(new Guid(m.MessageId))).ToList();
        }
    }
}
