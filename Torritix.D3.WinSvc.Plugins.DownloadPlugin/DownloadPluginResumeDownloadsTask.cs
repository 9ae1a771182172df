/*
 * Resumes one download, named by message id, when the task is triggered. Unlike the pause and
 * cancel tasks, this one reads the MessageId parameter as a single Guid. ResumeDownload finds the
 * first Download row with that MessageId, whatever its status, and gives it to a new
 * DownloadManager to resume. ExecuteTask logs any exception as DWNLDPGN-390 and returns an empty
 * RulesetResult.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;

namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    public sealed class DownloadPluginResumeDownloadsTask : PluginTask
    {
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public DownloadPluginResumeDownloadsTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        : base(repository, logger)
        {
            this.DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            this.DefaultConfiguration.ExecutingInterval = null;
            this.DefaultConfiguration.MinimumMessageSyncInterval = null;
            this._platinumEventSender = platinumEventSender;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // Left empty if ResumeDownload throws.
            RulesetResult result = new RulesetResult();

            try
            {
                result = await ResumeDownload(context).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.DownloadPluginError,
                    ErrCode = "DWNLDPGN-390",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error in DownloadPluginResumeDownloadsTask. " + e.Message,
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            return result;
        }

        /// <summary>
        /// Resume download.
        /// </summary>
        public async Task<RulesetResult> ResumeDownload(PluginContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException("PluginContext is null");
            }

            RulesetResult result = new RulesetResult();
            // This placeholder is replaced by the lookup result below, which may be null.
            Download download = new Download();

            // Unboxing throws InvalidCastException if the value is not a Guid, for example a
            // List<Guid> like the pause and cancel tasks take. ExecuteTask logs that exception.
            Guid messageId = (Guid)context.Parameters["MessageId"];

            download = await GetDownloads(messageId).ConfigureAwait(false);

            // The lookup returns null when no row has this MessageId. The Info log sits in an
            // empty catch, so the empty result is still returned even if logging fails.
            if (download == null)
            {
                try
                {
                    this.Logger.Info(new LogMessage
                    {
                        Message = "Repository has no download requests that can be continued",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }
                catch (Exception)
                {
                }

                return result;
            }

            // The resume result from DownloadManager becomes the task result.
            var dm = new DownloadManager(this.Repository, this.Logger, this._platinumEventSender);
            result = await dm.ResumeDownload(download).ConfigureAwait(false);

            return result;
        }

        private async Task<Download> GetDownloads(Guid messageId)
        {
            // Each row's MessageId is parsed with new Guid, so a non-GUID MessageId in any row
            // reached before the first match throws FormatException. When several rows match, only
            // the first in repository order is returned.
            return (await this.Repository.SelectAsync<Download>().ConfigureAwait(false)).Where(
                m =>
                    messageId == new Guid(m.MessageId))
                .FirstOrDefault();
        }
    }
}
