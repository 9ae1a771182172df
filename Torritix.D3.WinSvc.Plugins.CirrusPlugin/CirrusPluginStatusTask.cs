/*
 * Reports local download and install states back to the fulfillment service, once a day by
 * default. Each run loads the Download rows not yet sent (DFUpdated false) that are in the
 * Downloading, Failed, Cancelled or Pending state. For each, it finds the ClientApplication with
 * the same MessageId, marks the row as sent and saves it, then calls UpdateDownloadStatus with the
 * application's LocalLocation as the service id. Install rows follow the same path with their own
 * statuses, reusing any connection opened for downloads. A failed call clears the mark again, so
 * the row is picked up on a later run.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.CDA.Entitlement.Contracts.Enums;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public sealed class CirrusPluginStatusTask : PluginTask
    {
        [ImportingConstructor]
        public CirrusPluginStatusTask(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            // TimeSpan.FromDays(1).TotalMinutes is 1440, so the default interval is one day
            // expressed in minutes.
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(1).TotalMinutes;
            DefaultConfiguration.UiTemplate = Core.UiTemplateTypeEnum.Software;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // No path changes the outcome, so every run returns Inconclusive.
            var result = new RulesetResult { Outcome = Outcome.Inconclusive };
            try
            {
                IFulfillmentConnection connection = null;
                // Every clause requires DFUpdated false; rows in any other status, or rows already
                // sent, are left alone.
                var downloads = (await Repository.SelectAsync<Core.Models.Download>().ConfigureAwait(false)).Where(dl => 
                    (dl.DFUpdated == false && dl.Status == Core.DownloadStatus.Downloading) | 
                    (dl.DFUpdated == false && dl.Status == Core.DownloadStatus.Failed) | 
                    (dl.DFUpdated == false && dl.Status == Core.DownloadStatus.Cancelled) |
                    (dl.DFUpdated == false && dl.Status == Core.DownloadStatus.Pending));

                if (downloads != null && downloads.Any())
                {
                    foreach (Core.Models.Download dlUpdate in downloads)
                    {
                        // The applications are read again for each download, so one run queries
                        // the repository once per row.
                        var apps = (await Repository.SelectAsync<Core.Models.ClientApplication>().ConfigureAwait(false));
                        // MessageId is compared as text; a download with no matching application
                        // stays unmarked and is checked again on the next run.
                        var caUpdate = apps.FirstOrDefault(ca => (ca.MessageId.ToString() == dlUpdate.MessageId));
                        if (caUpdate != null)
                        {
                            // Marked and saved before the service is told; a failed call unmarks it
                            // below, so the next run sends it again.
                            dlUpdate.DFUpdated = true;
                            await Repository.UpdateAsync(dlUpdate).ConfigureAwait(false);
                            // The new query result is assigned to downloads, but the foreach keeps
                            // walking the sequence it started with.
                            downloads = (await Repository.SelectAsync<Core.Models.Download>().ConfigureAwait(false)).Where(dl => dl.DFUpdated == true && caUpdate.MessageId.ToString() == dlUpdate.MessageId);
                            if (downloads != null && downloads.Any())
                            {
                                // A new connection is opened for each download sent; if it is
                                // null, the calls below are skipped without error and the row
                                // stays marked.
                                connection = FulfillmentServiceUtils.CreateConnection();
                                try
                                {
                                    // Only Downloading is reported as Downloading; every other
                                    // filtered status goes to the service as Failed.
                                    if (dlUpdate.Status == Core.DownloadStatus.Downloading)
                                    { 
                                        // LocalLocation holds the service-side id and must parse as an
                                        // int; if it does not, Convert throws and the catch below
                                        // unmarks the record.
                                        connection?.UpdateDownloadStatus(Convert.ToInt32(caUpdate.LocalLocation), EnumDownloadStatus.Downloading);
                                    }
                                    else
                                    {
                                        // Failed, Cancelled and Pending all land here; for
                                        // example, a Cancelled download whose application has
                                        // LocalLocation "42" is sent as id 42 with Failed.
                                        connection?.UpdateDownloadStatus(Convert.ToInt32(caUpdate.LocalLocation), EnumDownloadStatus.Failed);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Not sent: unmarked for the next run, and the other records go on.
                                    dlUpdate.DFUpdated = false;
                                    await Repository.UpdateAsync(dlUpdate).ConfigureAwait(false);
                                    Logger.Error(new LogMessage { CmpName = Core.Constants.LocalSettings.CirrusPluginError, ErrCode = "CRSPGN-300", ErrId = Guid.NewGuid().ToString(), ExceptionList = ex.GetInnerExceptionMessages().ToList(), Message = "Error setting download status", MethodBase = MethodBase.GetCurrentMethod() });
                                }
                            }
                        }    
                    }
                }
                // The same filter applied to installs: unsent rows in the Installing, Failed,
                // Cancelled or Pending state.
                var installs = (await Repository.SelectAsync<Core.Models.Install>().ConfigureAwait(false)).Where(ins => 
                    (ins.DFUpdated == false && ins.Status == Core.InstallStatus.Installing) | 
                    (ins.DFUpdated == false && ins.Status == Core.InstallStatus.Failed) | 
                    (ins.DFUpdated == false && ins.Status == Core.InstallStatus.Cancelled) |
                    (ins.DFUpdated == false && ins.Status == Core.InstallStatus.Pending));
                if (installs != null && installs.Any())
                {
                    foreach (Core.Models.Install instUpdate in installs)
                    {
                        // Reloaded for each install, as for downloads.
                        var apps = (await Repository.SelectAsync<Core.Models.ClientApplication>().ConfigureAwait(false));
                        var caUpdate = apps.FirstOrDefault(ca => (ca.MessageId.ToString() == instUpdate.MessageId));
                        if (caUpdate != null)
                        {
                            // Marked before the call, in the same order as for downloads; the
                            // catch below reverses the mark.
                            instUpdate.DFUpdated = true;
                            await Repository.UpdateAsync(instUpdate).ConfigureAwait(false);
                            installs = (await Repository.SelectAsync<Core.Models.Install>().ConfigureAwait(false)).Where(ist => instUpdate.DFUpdated == true && caUpdate.MessageId.ToString() == instUpdate.MessageId);
                            if (installs != null && installs.Any())
                            {
                                // Reuses the connection from the download loop when one was
                                // created there; otherwise it opens one for the rest of this loop.
                                if (connection == null)
                                    connection = FulfillmentServiceUtils.CreateConnection();
                                try
                                {
                                    // Installing is sent as Installing; Failed, Cancelled and
                                    // Pending are all sent as InstallFailed, through the same
                                    // UpdateDownloadStatus call.
                                    if (instUpdate.Status == Core.InstallStatus.Installing)
                                    {
                                        // LocalLocation must parse as an int here too, or the
                                        // catch below unmarks the row.
                                        connection?.UpdateDownloadStatus(Convert.ToInt32(caUpdate.LocalLocation), EnumDownloadStatus.Installing);
                                    }
                                    else
                                    {
                                        connection?.UpdateDownloadStatus(Convert.ToInt32(caUpdate.LocalLocation), EnumDownloadStatus.InstallFailed);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Not sent: unmarked for the next run, and the other records go on.
                                    instUpdate.DFUpdated = false;
                                    await Repository.UpdateAsync(instUpdate).ConfigureAwait(false);
                                    Logger.Error(new LogMessage { CmpName = Core.Constants.LocalSettings.CirrusPluginError, ErrCode = "CRSPGN-300", ErrId = Guid.NewGuid().ToString(), ExceptionList = ex.GetInnerExceptionMessages().ToList(), Message = "Error setting download status", MethodBase = MethodBase.GetCurrentMethod() });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //log error
                var logId = Guid.NewGuid().ToString();
                // Anything thrown outside the inner catches, such as a repository failure, ends
                // the run here; rows still unmarked are found again on the next run.
                Logger.Error(new LogMessage()
                {
                    CmpName = Core.Constants.LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-300",
                    ErrId = logId,
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Error setting download status",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
            return result;
        }
    }
}
