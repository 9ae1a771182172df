/*
 * Cancels downloads named by message id when the task is triggered. ExecuteTask calls
 * CancelDownloads, logs any exception with code DWNLDPGN-391 and then returns an empty
 * RulesetResult. CancelDownloads reads a List<Guid> from the context's MessageId parameter.
 * GetDownloadsInProgress then picks the repository rows in DownloadInProgress or Active whose
 * MessageId is in that list, and a new DownloadManager cancels them. An empty id list or an empty
 * match ends early with an empty result.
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
    public sealed class DownloadPluginCancelDownloadsTask : PluginTask
    {
        /// <summary>
        /// Set by the constructor and passed to every DownloadManager this task creates.
        /// AllowRecomposition lets the MEF container replace it if exports change.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public DownloadPluginCancelDownloadsTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        : base(repository, logger)
        {
            // The null interval means this task has no schedule, so it runs only when it is
            // triggered.
            this.DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            this.DefaultConfiguration.ExecutingInterval = null;
            this.DefaultConfiguration.MinimumMessageSyncInterval = null;
            this._platinumEventSender = platinumEventSender;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // Stays the empty result if CancelDownloads throws, so the caller gets an empty
            // RulesetResult rather than an exception.
            RulesetResult result = new RulesetResult();

            try
            {
                result = await CancelDownloads(context).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.DownloadPluginError,
                    ErrCode = "DWNLDPGN-391",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error in DownloadPluginCancelDownloadsTask. " + e.Message,
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            return result;
        }

        /// <summary>
        /// Cancel downloads.
        /// </summary>
        public async Task<RulesetResult> CancelDownloads(PluginContext context)
        {
            // A null context is rejected here instead of failing later on Parameters, and
            // ExecuteTask catches and logs the exception.
            if (context == null)
            {
                throw new System.ArgumentNullException("PluginContext is null");
            }

            RulesetResult result = new RulesetResult();
            List<Download> downloads = new List<Download>();

            // If the parameter is not a List<Guid>, this cast throws; a null value causes a
            // NullReferenceException further down, and that one is logged by ExecuteTask as well.
            List<Guid> messageIdList = (List<Guid>)context.Parameters["MessageId"];

            try
            {
                // An empty id list returns the empty result without reading the repository.
                if (messageIdList.Count == 0)
                {
                    this.Logger.Debug(new LogMessage
                    {
                        Message = "messageIdList.Count is 0",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    return result;
                }

                // Loads every Download row and filters them in memory, as described on
                // GetDownloadsInProgress.
                downloads = await GetDownloadsInProgress(messageIdList).ConfigureAwait(false);

                // No matching row means nothing to cancel, so this case is logged at Info level
                // and is not treated as an error.
                if (downloads.Count == 0)
                {
                    this.Logger.Info(new LogMessage
                    {
                        Message = "Repository has no download requests that can be paused",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    return result;
                }

                // A new DownloadManager is created for each call and shares this task's
                // repository, logger and event sender. Its CancelDownloads result becomes the
                // task's result.
                var dm = new DownloadManager(this.Repository, this.Logger, this._platinumEventSender);
                result = await dm.CancelDownloads(downloads).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Left to ExecuteTask, which logs it as DWNLDPGN-391.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Only rows in DownloadInProgress or Active are matched. A MessageId that is not a GUID string
        /// throws FormatException from new Guid.
        /// </summary>
        private async Task<List<Download>> GetDownloadsInProgress(List<Guid> messageIdList)
        {
            // For example, if the list holds one GUID, a row with that MessageId in Active is
            // returned, but the same row in DownloadRequest is not.
            return (await this.Repository.SelectAsync<Download>().ConfigureAwait(false)).Where(
                m =>
                    (m.Status == DownloadStatus.DownloadInProgress || m.Status == DownloadStatus.Active) && messageIdList.Contains(new Guid(m.MessageId))).ToList();
        }
    }
}
