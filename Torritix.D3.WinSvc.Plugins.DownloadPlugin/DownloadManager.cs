/*
 * Downloads files through the Windows Background Intelligent Transfer Service (BITS) by way of
 * SharpBits, and reports each download's start and outcome as telemetry events. DownloadManager is
 * the composed entry point: it sends a DownloadStarted event, hands the Download to
 * DownloadManagerImpl, then reads the Status that DownloadManagerImpl wrote back onto the same
 * Download object to pick a completion or failure event. DownloadManagerImpl creates one BITS job
 * per download, named BITSJobNamePrefix plus the MessageId. It polls the job's state, saves
 * progress and status through the repository, and checks the file's hash and signature once the
 * transfer ends. Pause, resume and cancel find their jobs again only by that display name, so the
 * name is the only link between a Download record and its BITS job.
 */
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.Security;
using SharpBits.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BITS = Torritix.D3.Core.Constants.BITS;

using DownloadStatus = Torritix.D3.Core.DownloadStatus;
using ErrorExtensions = Torritix.D3.Core.Extensions.ErrorExtensions;
using InputOutputPathExtensions = Torritix.D3.Core.Extensions.InputOutputPathExtensions;

using LocalSettings = Torritix.D3.Core.Constants.LocalSettings;

namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    /// <summary>
    /// Keeps no download state of its own: every operation is forwarded to Mgr, which changes the
    /// Download passed in, and this class learns the outcome by reading d.Status afterwards.
    /// </summary>
    internal sealed class DownloadManager : IDownloadManager
    {
        /// <summary>
        /// Also assigned by the importing constructor; Mgr is built with new from the constructor
        /// arguments, so it keeps those instances even if the container later recomposes these
        /// properties.
        /// </summary>
        [Import(AllowRecomposition = true)] private IWin32Logging Logger { get; set; }
        [Import(AllowRecomposition = true)] private IClientDataRepository Repository { get; set; }

        private DownloadManagerImpl Mgr { get; }

        /// <summary>
        /// Receives every telemetry event this class sends, through SendEventTelemetryPlugin.
        /// </summary>
        [Import(AllowRecomposition = true)] private WinSvc.Controller.IPlatinumEventSender _platinumEventSender;

        [ImportingConstructor]
        public DownloadManager(IClientDataRepository repository, IWin32Logging logger, 
                                WinSvc.Controller.IPlatinumEventSender platinumEventSender)
        {
            Repository = repository;
            Logger = logger;

            this._platinumEventSender = platinumEventSender;

            Mgr = new DownloadManagerImpl(repository, logger);
        }

        /// <summary>
        /// Completes only after the whole BITS transfer has finished, failed or been suspended,
        /// because Mgr.DownloadFile polls the job until then. One DownloadStarted event is sent
        /// first, then at most one end event chosen from d.Status.
        /// </summary>
        public async Task<RulesetResult> DownloadFile(Download d)
        {
            Logger.Info(new LogMessage
            {
                Message = "Downloading " + d.LocalLocation,
                MethodBase = MethodBase.GetCurrentMethod()
            });

            Logger.Debug(new LogMessage
            {
                Message = "Log DownloadStarted Platinum event",
                MethodBase = MethodBase.GetCurrentMethod()
            });
            // Guid.Parse throws on a null or malformed MessageId; that happens before any event is
            // sent or any job is created.
            Guid messageId = Guid.Parse(d.MessageId);
            // FirstOrDefault gives null when no application has this MessageId, so FileDisplayName
            // is then sent as null.
            ClientApplication clientApplication = (await Repository.WhereAsync<ClientApplication>(t => t.MessageId == messageId)).FirstOrDefault();
            // The same context object is reused for the start event and the end event, so both
            // carry the same EventTrackingCode; only WinSvcEventName is rewritten between the two
            // sends.
            var context = new PluginContext
            {
                Parameters = new Dictionary<string, object>
                {
                    { "EventTrackingCode", Guid.NewGuid().ToString() },
                    { "Url", d.Url },
                    { "Filename", d.FileName },
                    { "FileDisplayName", clientApplication?.Name }
                }
            };

            SendEventTelemetryPlugin("DownloadStarted", context);
            
            // Exceptions from Mgr (for example a failed AddFile) propagate from here, so no end
            // event is sent for them.
            RulesetResult result = await Mgr.DownloadFile(d).ConfigureAwait(false);

            // Only the two failure statuses get these defaults; each key is filled only if not
            // already present, so a value that is already in the context wins over the default.
            if (d.Status == DownloadStatus.Failed || d.Status == DownloadStatus.TorritixSignatureCheckFailed) 
            {
                if (!context.Parameters.ContainsKey("MethodBase"))
                {
                    MethodBase methodInfo = MethodBase.GetCurrentMethod();
                    // Stored as a "TypeFullName.MethodName" string rather than the MethodBase
                    // object; when ReflectedType is null the string starts with the dot.
                    context.Parameters["MethodBase"] = methodInfo.ReflectedType?.FullName + "." + methodInfo.Name;
                }
                if (!context.Parameters.ContainsKey("Message")) 
                {
                    context.Parameters["Message"] = "Download Plugin failed!";
                }
                if (!context.Parameters.ContainsKey("ErrCode")) 
                {
                    context.Parameters["ErrCode"] = "DLM-1001";
                }
            }

            SendEventDownloaded(d, context, result);

            return result;
        }

        /// <summary>
        /// Pass-through with no telemetry; see PauseBitsJobs for which jobs are actually suspended.
        /// </summary>
        public async Task<RulesetResult> PauseDownloads(List<Download> d)
        {
            return await Mgr.PauseDownloads(d).ConfigureAwait(false); ;
        }

        /// <summary>
        /// This context has no EventTrackingCode, FileDisplayName, Message or ErrCode, so the end
        /// event for a resumed download carries only Url, Filename and the keys SendEventDownloaded
        /// adds.
        /// </summary>
        public async Task<RulesetResult> ResumeDownload(Download d)
        {
            var context = new PluginContext
            {
                Parameters = new Dictionary<string, object>
                {
                    { "Url", d.Url },
                    { "Filename", d.FileName }
                }
            };
            RulesetResult result = await Mgr.ResumeDownload(d).ConfigureAwait(false);
            SendEventDownloaded(d, context, result);

            return result;
        }

        /// <summary>
        /// Pass-through with no telemetry; see CancelBitsJobs for which jobs are affected.
        /// </summary>
        public async Task<RulesetResult> CancelDownloads(List<Download> d)
        {
            return await Mgr.CancelDownloads(d).ConfigureAwait(false); ;
        }

        #region Private Methods 
        /// <summary>
        /// Picks the end event from d.Status: Complete sends DownloadCompleted, Failed or
        /// TorritixSignatureCheckFailed sends DownloadPluginFailed, and any other status, such as
        /// Active or Paused after a suspended job, sends nothing.
        /// </summary>
        private void SendEventDownloaded(Download d, PluginContext context, RulesetResult result)
        {
            if (d.Status == DownloadStatus.Complete)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "Log DownloadCompleted Platinum event",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                SendEventTelemetryPlugin("DownloadCompleted", context);
            }
            else if (d.Status == DownloadStatus.Failed || d.Status == DownloadStatus.TorritixSignatureCheckFailed)
            {
                // Dictionary.Add throws if ExitCode is already present; each public method builds
                // a fresh context and calls this once, so the key is new here. The value is the
                // enum name, e.g. "Failed".
                context.Parameters.Add("ExitCode", d.Status.ToString());
                if (d.Status == DownloadStatus.Failed)
                {
                    // Only plain failures get the BITS error text; it is null when result or its
                    // ErrorMessages is null.
                    if(!context.Parameters.ContainsKey("ExceptionList"))
                    {
                        context.Parameters.Add("ExceptionList", result?.ErrorMessages);
                    }
                }
                Logger.Debug(new LogMessage
                {
                    Message = "Log DownloadFailed Platinum event",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                SendEventTelemetryPlugin("DownloadPluginFailed", context);
            }
        }
        /// <summary>
        /// Stamps the event name onto the context before sending. A null context or null Parameters
        /// is replaced by a new context holding only the name; otherwise the caller's dictionary is
        /// changed in place, which is what lets one context be sent twice under different names.
        /// </summary>
        private void SendEventTelemetryPlugin(string eventName, PluginContext context = null)
        {
            if (context?.Parameters == null)
            {
                context = new PluginContext
                {
                    Parameters = new Dictionary<string, object>
                    {
                        { "WinSvcEventName", eventName }
                    }
                };
            }
            else
            {
                if (context.Parameters.ContainsKey("WinSvcEventName"))
                {
                    context.Parameters["WinSvcEventName"] = eventName;
                }
                else
                {
                    context.Parameters.Add("WinSvcEventName", eventName);
                }
            }
            this._platinumEventSender.SendEventTelemetryPlugin(context);
        }

        #endregion
    }
    
    /// <summary>
    /// Talks to BITS directly. Every Download maps to one job named BITSJobNamePrefix + MessageId,
    /// and pause, resume and cancel find jobs only by comparing that exact name.
    /// </summary>
    public sealed class DownloadManagerImpl 
    {
        [Import(AllowRecomposition = true)] private IWin32Logging Logger { get; set; }
        [Import(AllowRecomposition = true)] private IClientDataRepository Repository { get; set; }

        /// <summary>
        /// Read once from the application settings when the type is first used, and shared by every
        /// job name built here and by the prefix match in ClearBitsJobs.
        /// </summary>
        private static readonly string BITSJobNamePrefix = AppConfigurationHelper.GetAppSetting("BITSJobNamePrefix");

        [ImportingConstructor]
        public DownloadManagerImpl(IClientDataRepository repository, IWin32Logging logger)
        {
            Repository = repository;
            Logger = logger;
           
        }

        /// <summary>
        /// The four public methods only forward to the private BITS routines below.
        /// </summary>
        public async Task<RulesetResult> DownloadFile(Download d)
        {
            return await CreateBitsJob(d).ConfigureAwait(false);
        }

        public async Task<RulesetResult> PauseDownloads(List<Download> d)
        {
            return await PauseBitsJobs(d).ConfigureAwait(false);
        }

        public async Task<RulesetResult> ResumeDownload(Download d)
        {
            return await ResumeBitsJob(d).ConfigureAwait(false);
        }

        public async Task<RulesetResult> CancelDownloads(List<Download> d)
        {
            return await CancelBitsJobs(d).ConfigureAwait(false); ;
        }

        /// <summary>
        /// Creates and starts the job, then polls it on this call until it is suspended or reaches
        /// a final state. The Download is saved as progress is made, and the final status is set in
        /// UpdateBitsJob. The returned result holds an error message only when BITS reported a job
        /// error.
        /// </summary>
        private async Task<RulesetResult> CreateBitsJob(Download d)
        {
            Logger.Debug(new LogMessage
            {
                Message = "Create BITS job for downloading " + d?.LocalLocation,
                MethodBase = MethodBase.GetCurrentMethod()
            });

            // The log call above uses d?. so it does not throw; the null check follows it.
            if (d == null)
            {
                throw new ArgumentNullException($"Download object is null");
            }

            RulesetResult result = new RulesetResult();

            string displayName = BITSJobNamePrefix + d.MessageId;
            string fileName = d.LocalLocation;
            string url = d.Url;

            // Creates the parent folder of the target file so BITS has a folder to write into. Any
            // exception from creating it is caught and the job is still created.
            if (!Directory.Exists(Path.GetFullPath(d.LocalLocation)))
            {
                try
                {
                    Logger.Debug(new LogMessage
                    {
                        Message = "create directories for " + Path.GetFullPath(d.LocalLocation),
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                    InputOutputPathExtensions.SafeCreateDirectory(Path.GetDirectoryName(d.LocalLocation));
                }
                catch (Exception)
                {
                }
            }

            // The whole polling loop runs inside this using block, so the manager stays alive
            // until the job stops being watched.
            using (var bitsManager = new BitsManager())
            {
                // Notifications are turned off, so job state is learned only by the polling loop
                // below.
                BitsJob job = bitsManager.CreateJob(displayName /*job name*/, JobType.Download);
                job.NotificationFlags = NotificationFlags.NotificationDisabled;

                //string url, string localFileName
                try
                {
                    job.AddFile(url, fileName);
                }
                catch (Exception)
                {
                    // A job without its file would stay in BITS, suspended, under this name.
                    job.Cancel();
                    // Rethrows the original exception to the caller after the job has been
                    // cancelled.
                    throw;
                }

                job.Priority = JobPriority.Foreground;

                // Both timeouts come from shared constants and are given in seconds.
                job.NoProgressTimeout = BITS.NoProgressTimeoutInSeconds;
                job.MinimumRetryDelay = BITS.MinimumRetryDelayInSeconds;

                // The proxy is set only when one is enabled and the formatted value is not empty.
                // A failure here is logged as DWNLDMGR-220 and the job keeps its existing proxy
                // settings.
                if (NetworkHelper.IsProxyEnabled())
                {
                    try
                    {
                        //give proxyserver in "http://<proxy_server>:80" format
                        var bitsProxyServerFormat = NetworkHelper.GetBitsFormatedProxyServer();
                        if (bitsProxyServerFormat != "")
                        {
                            Logger.Debug(new LogMessage
                            {
                                Message = "Setting BITS proxy to: " + bitsProxyServerFormat,
                                MethodBase = MethodBase.GetCurrentMethod()
                            });
                            job.ProxySettings.ProxyList = bitsProxyServerFormat;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.DownloadManagerError,
                            ErrCode = "DWNLDMGR-220",
                            ErrId = Guid.NewGuid().ToString(),
                            ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                            Message = ex.Message,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                    }
                }

                // BITS creates jobs suspended, so Resume starts the transfer. The 2-second wait
                // gives the job time to leave Suspended, since the loop treats Suspended as a
                // pause and exits.
                job.Resume();
                await Task.Delay(2000);

                // Checks every 5 seconds. Queued, Connecting and Transferring save progress, e.g.
                // 40 of 100 bytes saves 40 with status Active. TransientError is resumed and
                // polling goes on. Suspended ends the loop without changing the status, and any
                // other state is finished by UpdateBitsJob.
                do
                {
                    if (job.State == JobState.Queued || job.State == JobState.Connecting || job.State == JobState.Transferring)
                    {
                        ulong progress = GetDownloadProgressPercentage(job.Progress.BytesTotal, job.Progress.BytesTransferred);

                        //update job progress
                        d.Status = DownloadStatus.Active;
                        d.DownloadProgress = (int)progress;
                        await Repository.UpdateAsync(d);
                    }
                    else if (job.State == JobState.TransientError)
                    {
                        await UpdateBitsJob(displayName, job, d).ConfigureAwait(false);
                    }
                    else if (job.State == JobState.Suspended)
                    { 
                        // A job paused by PauseBitsJobs lands here; the loop ends and the status
                        // Paused set there is left as it is.
                        await Task.Delay(2000);
                        break;
                    }
                    else
                    {
                        // Covers Transferred, Error, Cancelled and any other state. The error is
                        // read first, since a job in error is cancelled below. Transferred jobs are
                        // completed here and the file's hash and signature are checked.
                        if (job.Error != null)
                        {
                            result.ErrorMessages = new List<string> { job.Error.Description };
                        }
                        await UpdateBitsJob(displayName, job, d).ConfigureAwait(false);
                        break;
                    }

                    await Task.Delay(5000);
                }
                while (true);
            } //end using

            // ErrorMessages is set only when the job ended with a BITS error; other outcomes are
            // reported through d.Status.
            return result;
        }

        /// <summary>
        /// Returns the whole-number percentage, truncated. Example: 50 of 200 bytes gives 200/50 =
        /// 4 and 100/4 = 25; 1 of 3 gives 33.33, stored as 33. A zero total or zero transferred
        /// gives 0 rather than dividing by zero.
        /// </summary>
        public ulong GetDownloadProgressPercentage(ulong bytesTotal, ulong bytesTransferred)
        {
            if (bytesTotal == 0)
            {
                return 0;
            }

            if (bytesTransferred == 0)
            {
                return 0;
            }

            return (ulong)(100.0 / ((double)bytesTotal / (double)bytesTransferred));
        }

        /// <summary>
        /// Applies the BITS action for the job's current state: Transferred is completed, Error and
        /// Cancelled are cancelled, and Suspended and TransientError are resumed. Any other state
        /// is left alone, and nothing is saved here.
        /// </summary>
        private void UpdateBitsJob(string displayName, BitsJob job)
        {
            if (job.State == JobState.Transferred)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "BITS download job " + displayName + " completed",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                // BITS keeps the downloaded file under a temporary name until Complete is called,
                // so the hash and signature checks in the caller must run after this call.
                job.Complete();
            }
            else if (job.State == JobState.Error)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "BITS download job " + displayName + " failed",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                job.Cancel();
            }
            else if (job.State == JobState.Suspended)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "Resume BITS download job " + displayName,
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                job.Resume();
            }
            else if (job.State == JobState.TransientError)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "BITS download job " + displayName + " encountered transient error",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                Logger.Debug(new LogMessage
                {
                    Message = "Resume BITS download job " + displayName,
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                job.Resume();
            }
            else if (job.State == JobState.Cancelled)
            {
                Logger.Debug(new LogMessage
                {
                    Message = "BITS download job " + displayName + " is cancelled",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                job.Cancel();
            }
        }

        /// <summary>
        /// Turns the job's state into a Download status and saves it. Transferred becomes Complete
        /// or TorritixSignatureCheckFailed, Error and Cancelled become Failed, and Suspended and
        /// TransientError become Active again. The returned result is always empty.
        /// </summary>
        private async Task<RulesetResult> UpdateBitsJob(string displayName, BitsJob job, Download d)
        {
            RulesetResult result = new RulesetResult();

            if (job.State == JobState.Transferred)
            {
                UpdateBitsJob(displayName, job);

                // IsDownloadSecure returns false for either a hash mismatch or a missing
                // signature, and both cases are saved as TorritixSignatureCheckFailed. Progress is
                // set to 100 only on success.
                if (IsDownloadSecure(d)) //which also will decide Complete or Failed downloading status
                {
                    d.Status = DownloadStatus.Complete;
                    d.DownloadProgress = 100;
                }
                else
                {
                    Logger.Info(new LogMessage
                    {
                        Message = d?.LocalLocation + " failed security check",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                    d.Status = DownloadStatus.TorritixSignatureCheckFailed;
                }

                await Repository.UpdateAsync(d).ConfigureAwait(false);
            }
            else if (job.State == JobState.Error || job.State == JobState.Cancelled)
            {
                // The error is read before the job is cancelled, after which BITS no longer has it.
                if (job.Error != null)
                {
                    Logger.Info(new LogMessage
                    {
                        Message = string.Format("ErrorContext:{0}, ContextDescription:{1}, Description:{2}", job.Error.ErrorContext, job.Error.ContextDescription, job.Error.Description),
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }             

                UpdateBitsJob(displayName, job);

                d.Status = DownloadStatus.Failed;
                await Repository.UpdateAsync(d).ConfigureAwait(false);
            }
            else if (job.State == JobState.Suspended || job.State == JobState.TransientError)
            {
                // The job was just resumed, so the download is marked Active again.
                UpdateBitsJob(displayName, job);
                d.Status = DownloadStatus.Active;
                await Repository.UpdateAsync(d).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// For each Download, scans every BITS job for its name; the job list is read once per
        /// call. Only jobs that are queued, connecting or transferring are suspended and saved as
        /// Paused. Downloads with no matching job or in any other state are left unchanged, and an
        /// empty list does nothing.
        /// </summary>
        private async Task<RulesetResult> PauseBitsJobs(List<Download> d)
        {
            if (d == null)
            {
                throw new ArgumentNullException($"Download object is null");
            }

            RulesetResult result = new RulesetResult();

            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (Download download in d)
                {
                    foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                    {
                        var job = jobPair.Value;
                        string jobName = BITSJobNamePrefix + download.MessageId;

                        if (job.DisplayName == jobName)
                        {
                            if (job.State == JobState.Queued || job.State == JobState.Connecting || job.State == JobState.Transferring)
                            {
                                Logger.Debug(new LogMessage
                                {
                                    Message = "Pause BITS download job " + jobName,
                                    MethodBase = MethodBase.GetCurrentMethod()
                                });
                                // A polling loop in CreateBitsJob or ResumeBitsJob watching this
                                // job reads Suspended on its next check and stops.
                                job.Suspend();
                                download.Status = DownloadStatus.Paused;
                                await Repository.UpdateAsync(download).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }//end using
            return result;
        }

        /// <summary>
        /// Resumes the job named for this Download, saves it as Active, then polls it the same way
        /// CreateBitsJob does. If no job has this name the Download is left unchanged and an empty
        /// result is returned.
        /// </summary>
        private async Task<RulesetResult> ResumeBitsJob(Download d)
        {
            if (d == null)
            {
                throw new ArgumentNullException($"Download object is null");
            }

            RulesetResult result = new RulesetResult();

            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                {
                    var bitsJob = jobPair.Value;
                    string displayName = BITSJobNamePrefix + d.MessageId;

                    if (bitsJob.DisplayName == displayName)
                    {
                        bitsJob.Resume();
                        d.Status = DownloadStatus.Active;
                        await Repository.UpdateAsync(d).ConfigureAwait(false);

                        await Task.Delay(2000);

                        do
                        {
                            if (bitsJob.State == JobState.Queued || bitsJob.State == JobState.Connecting || bitsJob.State == JobState.Transferring)
                            {
                                ulong progress = GetDownloadProgressPercentage(bitsJob.Progress.BytesTotal, bitsJob.Progress.BytesTransferred);

                                //update job progress
                                d.Status = DownloadStatus.Active;
                                d.DownloadProgress = (int)progress;
                                await Repository.UpdateAsync(d);
                            }
                            else if (bitsJob.State == JobState.TransientError)
                            {
                                await UpdateBitsJob(displayName, bitsJob, d).ConfigureAwait(false);
                            }
                            else if (bitsJob.State == JobState.Suspended)
                            {
                                await Task.Delay(2000);
                                break;
                            }
                            else
                            {
                                // Unlike CreateBitsJob, no BITS error text is copied into the
                                // result here, so on failure the ExceptionList sent by the caller
                                // is null.
                                await UpdateBitsJob(displayName, bitsJob, d).ConfigureAwait(false);
                                break;
                            }

                            await Task.Delay(5000);
                        }
                        while (true);
                    }
                }
            }//end using
            return result;
        }

        /// <summary>
        /// Cancels only jobs that are queued, connecting or transferring, and saves their Download
        /// with status Unknown. A job that is suspended, i.e. paused, is not cancelled by this
        /// method.
        /// </summary>
        private async Task<RulesetResult> CancelBitsJobs(List<Download> d)
        {
            if (d == null)
            {
                throw new ArgumentNullException($"Download object is null");
            }

            RulesetResult result = new RulesetResult();

            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (Download download in d)
                {
                    foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                    {
                        var job = jobPair.Value;
                        string jobName = BITSJobNamePrefix + download.MessageId;

                        if (job.DisplayName == jobName)
                        {
                            if (job.State == JobState.Queued || job.State == JobState.Connecting || job.State == JobState.Transferring)
                            {
                                Logger.Debug(new LogMessage
                                {
                                    Message = "Pause BITS download job " + jobName,
                                    MethodBase = MethodBase.GetCurrentMethod()
                                });
                                job.Cancel();
                                download.Status = DownloadStatus.Unknown;

                                await Repository.UpdateAsync(download).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }//end using
            return result;
        }

        /// <summary>
        /// Runs only the checks the Download asks for: the hash first, then the signature. If
        /// neither flag is set it returns true without reading the file.
        /// </summary>
        private bool IsDownloadSecure(Download d)
        {
            // Verify if the hash is expected.
            if (d.DoCheckHash)
            {
                string expectedHash = d.Hash;
                HashType expectedHashType = d.HashType;

                if (!FileChecker.MatchesExpectedHash(d.LocalLocation, expectedHash, expectedHashType))
                {
                    return false;
                }
            }

            // Verify if the file carries the publisher's signature.
            if (d.DoCheckTorritixSignature)
            {
                if (!CertChecker.IsSignedByTorritix(d.LocalLocation))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first job whose display name matches exactly, otherwise false.
        /// </summary>
        private bool DoesBitsJobExist(string displayName)
        {
            bool result = false;
            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                {
                    if (jobPair.Value.DisplayName == displayName)
                    {
                        return true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first job whose display name matches exactly, or null when none does.
        /// </summary>
        private BitsJob GetBitsJobByDisplayName(string displayName)
        {
            BitsJob result = null;
            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                {
                    var job = jobPair.Value;
                    if (job.DisplayName == displayName)
                    {
                        return job;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cancels every BITS job whose name starts with BITSJobNamePrefix, whatever its state. A
        /// failure on one job is logged as DWNLDMGR-221 and the loop moves on to the rest.
        /// </summary>
        private void ClearBitsJobs(IClientDataUnitOfWork repo = null)
        {
            using (BitsManager BitsManager = new BitsManager())
            {
                BitsJobs jobs = BitsManager.EnumJobs();

                foreach (KeyValuePair<Guid, BitsJob> jobPair in jobs)
                {
                    var job = jobPair.Value;
                    if (job.DisplayName.StartsWith(BITSJobNamePrefix, StringComparison.InvariantCulture))
                    {
                        try
                        {
                            job.Cancel();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(new LogMessage
                            {
                                CmpName = LocalSettings.DownloadManagerError,
                                ErrCode = "DWNLDMGR-221",
                                ErrId = Guid.NewGuid().ToString(),
                                ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                                Message = ex.Message,
                                MethodBase = MethodBase.GetCurrentMethod()
                            });
                        }
                    }
                }
            }
        }
    }
}
