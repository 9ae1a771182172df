/*
 * Registers and runs download requests stored in the repository. Without a context, ExecuteTask
 * just processes the pending requests. With a context, it first turns the parameters into a
 * Download row through ProcessContextInfo and saves it as DownloadRequest, so the new request is
 * picked up in the same run. ProcessDownloadRequests takes each row in DownloadRequest, marks it
 * DownloadInProgress and saves it, then has a new DownloadManager download the file. Exceptions
 * that reach ExecuteTask are logged as DWNLDPGN-393.
 */
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    public sealed class DownloadPluginTask : PluginTask
    {
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public DownloadPluginTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        : base(repository, logger)
        {
            this.DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            // Unlike the pause, resume and cancel tasks, this task has an interval:
            // TimeSpan.FromDays(1.0).TotalMinutes is 24 × 60 = 1440.
            this.DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(1.0).TotalMinutes;
            this.DefaultConfiguration.MinimumMessageSyncInterval = null;
            this._platinumEventSender = platinumEventSender;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            RulesetResult result = new RulesetResult();

            try
            {
                // With no context there is nothing new to register, so only rows already in
                // DownloadRequest are processed.
                if (context == null)
                {
                    this.Logger.Debug(new LogMessage
                    {
                        Message = "PluginContext is null",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    result = await ProcessDownloadRequests().ConfigureAwait(false);

                    return result;
                }

                this.Logger.Debug(new LogMessage
                {
                    Message = "PluginContext is not null, process PluginContext",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                // Builds or refreshes the row for this request. A wrongly typed parameter makes a
                // cast in ProcessContextInfo throw, and the exception lands in the catch below.
                Download download = await ProcessContextInfo(context).ConfigureAwait(false);

                // Saving here, before ProcessDownloadRequests runs, lets its status query see this
                // row in DownloadRequest and download it in this run.
                await this.Repository.UpdateAsync(download).ConfigureAwait(false);

                result = await ProcessDownloadRequests().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.DownloadPluginError,
                    ErrCode = "DWNLDPGN-393",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error in DownloadPluginTask. " + e.Message,
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            return result;
        }

        /// <summary>
        /// Get and process all download requests.
        /// </summary>
        public async Task<RulesetResult> ProcessDownloadRequests()
        {
            // Returned empty when nothing is pending.
            RulesetResult result = new RulesetResult();
            List<Download> downloads = new List<Download>();

            // GetDownloadRequests never returns null, so checking Count is safe.
            downloads = await GetDownloadRequests().ConfigureAwait(false);

            if (downloads.Count == 0)
            {
                // Logging failures are swallowed, so an empty queue always ends with the empty
                // result.
                try
                {
                    this.Logger.Info(new LogMessage
                    {
                        Message = "Repository has no download requests to process",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }
                catch (Exception)
                {
                }

                return result;
            }

            // Each download gets its own DownloadManager. The result variable is reassigned per
            // item, so the returned value is one DownloadFile result, not a combination of them.
            await downloads.ForEachAsync(async d =>
            {
                // The row is marked and saved as DownloadInProgress before the download starts.
                // This takes it out of the DownloadRequest selection of later runs and makes it
                // visible to the pause and cancel tasks.
                d.Status = DownloadStatus.DownloadInProgress;
                await this.Repository.UpdateAsync(d).ConfigureAwait(false);

                var dm = new DownloadManager(this.Repository, this.Logger, this._platinumEventSender);
                result = await dm.DownloadFile(d).ConfigureAwait(false);
            }).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Get pending download requests.
        /// </summary>
        public async Task<List<Download>> GetDownloadRequests()
        {
            IEnumerable<Download> downloads = await this.Repository.SelectAsync<Download>().ConfigureAwait(false);

            // A null from SelectAsync becomes an empty list, which callers check with Count.
            if(downloads == null)
            {
                return new List<Download>();
            }
            else
            {
                return
                    downloads.Where(
                    m =>
                        m.Status == DownloadStatus.DownloadRequest).ToList();
            }
        }

        /// <summary>
        /// Get specified download requests.
        /// </summary>
        public async Task<List<Download>> GetDownloadRequests(List<Guid> messageIdList)
        {
            // Applies the DownloadRequest filter narrowed to the given ids. Each row in
            // DownloadRequest has its MessageId parsed with new Guid, so a non-GUID value throws
            // FormatException.
            return (await this.Repository.SelectAsync<Download>().ConfigureAwait(false)).Where(
                m =>
                    m.Status == DownloadStatus.DownloadRequest && messageIdList.Contains(new Guid(m.MessageId))).ToList();
        }

        /// <summary>
        /// Get successful download requests.
        /// </summary>
        public async Task<List<Download>> GetSuccessfulDownloadRequests()
        {
            return
                (await this.Repository.SelectAsync<Download>().ConfigureAwait(false)).Where(
                    m =>
                        m.Status == DownloadStatus.DownloadSuccess).ToList();
        }

        /// <summary>
        /// Process PluginContext and generate Download entry.
        /// </summary>
        /// <returns>Download</returns>
        public async Task<Download> ProcessContextInfo(PluginContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException("PluginContext is null");
            }

            // MessageId is kept as an object, and only its ToString text is stored and compared.
            // For a Guid, that text is the hyphenated lower-case form.
            object messageId = context.Parameters["MessageId"];
            string localLocation = (string)context.Parameters["LocalLocation"];
            string fileName = (string)context.Parameters["FileName"];
            string url = (string)context.Parameters["Url"];
            bool doCheckHash = (bool)context.Parameters["DoCheckHash"];
            // Hash and HashType are read only when DoCheckHash is true. Otherwise they are null
            // and 0, and those parameters are never read.
            string hash = doCheckHash ? (string)context.Parameters["Hash"] : null;
            HashType hashType = doCheckHash ? (HashType)context.Parameters["HashType"] : 0;
            bool doCheckTorritixSignature = (bool)context.Parameters["DoCheckTorritixSignature"];

            IEnumerable<Download> allDownloads = await this.Repository.SelectAsync<Download>().ConfigureAwait(false);
            // An existing row is matched on both MessageId text and LocalLocation, so the same
            // message id with another location produces a new row.
            Download download = allDownloads.Where(
                d =>
                    d.MessageId == messageId.ToString() &&
                    d.LocalLocation == localLocation).FirstOrDefault();

            try
            {
                // A reused row is reset to a fresh request: status DownloadRequest, progress and
                // retries 0, DFUpdated false, and UpdateDate set to now in UTC. CreateDate is left
                // as it was.
                if (download != null)
                {
                    this.Logger.Debug(new LogMessage
                    {
                        Message = "Download table has an existing entry for this request",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    download.FileName = fileName;
                    download.Url = url;
                    download.DoCheckHash = doCheckHash;
                    download.Hash = hash;
                    download.HashType = hashType;
                    download.DoCheckTorritixSignature = doCheckTorritixSignature;
                    download.Status = DownloadStatus.DownloadRequest;
                    download.DownloadProgress = 0;
                    download.DownloadRetries = 0;
                    download.DFUpdated = false;
                    download.UpdateDate = DateTime.UtcNow;
                }
                else
                {
                    this.Logger.Debug(new LogMessage
                    {
                        Message = "This is a new Download request",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    // A new row gets the same initial values as a reset row, but sets CreateDate
                    // instead of UpdateDate.
                    download = new Download()
                    {
                        MessageId = messageId.ToString(),
                        LocalLocation = localLocation,
                        FileName = fileName,
                        Url = url,
                        DoCheckHash = doCheckHash,
                        Hash = hash,
                        HashType = hashType,
                        DoCheckTorritixSignature = doCheckTorritixSignature,
                        Status = DownloadStatus.DownloadRequest,
                        DownloadProgress = 0,
                        DownloadRetries = 0,
                        DFUpdated = false,
                        CreateDate = DateTime.UtcNow
                    };
                }
            }
            catch (Exception)
            {
            }
            
            // The row is returned unsaved, and ExecuteTask stores it with UpdateAsync.
            return download;
        }
    }
}
