/*
 * Runs one poll of the fulfillment service for software the machine is entitled to, and queues
 * what must be downloaded. PollForSoftware is the entry point. Through a static flag it lets only
 * one poll run at a time across all instances, opens a connection into a field, and then calls
 * CheckAppConfig and CheckForEntitlements in that order, both of which read that field.
 * CheckAppConfig copies the service's slow polling frequency into the stored interval of the
 * poller task. CheckForEntitlements fetches entitlements, processes downloads, checks what is
 * already installed, writes the repository and then raises a registry notification.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.CDA.Entitlement.Contracts.Enums;
using Torritix.CDA.Entitlement.Contracts.Models;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment.Client;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public sealed class CirrusManager : ICirrusManager
    {
        //Ensure that a Cirrus Polling lcoation in the GUI does not cause an n+1 race condition

        private static int pollingInProgress = 0;
        /// <summary>
        /// Set by the constructor; each manager polls for its own download id.
        /// </summary>
        private readonly string _downloadId = "";

        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        private readonly INGAPluginNotification _ngaPluginNotification;
        private readonly IRegistryHelper _registryHelper;

        [Import(AllowRecomposition = true)]
        private IWin32Logging Logger { get; set; }

        [Import(AllowRecomposition = true)]
        private IClientDataRepository Repository { get; set; }
        
        /// <summary>
        /// Replaced on each PollForSoftware call and read by CheckAppConfig and
        /// CheckForEntitlements; it is null until a poll has set it.
        /// </summary>
        private IFulfillmentConnection _connection;

        [ImportingConstructor]
        public CirrusManager(IClientDataRepository repository,
            IWin32Logging logger,
            IPlatinumEventSender platinumEventSender,
            IRegistryHelper registryHelper,
            INGAPluginNotification ngaPluginNotificatioin, 
            string downloadId)
        {
            Logger = logger;
            Repository = repository;
            _downloadId = downloadId;
            _platinumEventSender = platinumEventSender;
            _registryHelper = registryHelper;
            _ngaPluginNotification = ngaPluginNotificatioin;
        }

        /// <summary>
        /// Poll for Populated Downloads and Start the downloads
        /// </summary>
        public async Task<RulesetResult> PollForSoftware()
        {
            // Never changed below, so both a skipped poll and a completed poll report
            // Inconclusive.
            var result = new RulesetResult() { Outcome = Outcome.Inconclusive };

            // Checked and set in one step, so of two callers arriving at the same moment only one
            // gets past it.
            if (Interlocked.Exchange(ref pollingInProgress, 1) == 1)
                return result;

            // Exceptions from any step are logged under CRSPGN-305 and not rethrown, so control
            // still reaches the reset of the flag after the catch.
            try
            {
                Logger.Info(new LogMessage()
                {
                    Message = "Cirrus Plugin Starting PollForSoftware", 
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                // A fresh connection for each poll; if it comes back null, the poll does nothing
                // more than log its start.
                _connection = FulfillmentServiceUtils.CreateConnection();

                //Check Polling Config
                if (_connection != null)
                {
                    // Config runs first; if it throws, the entitlement check is skipped for this
                    // poll.
                    await CheckAppConfig();
                    await CheckForEntitlements();
                }
                    
            }
            catch (Exception ex)
            {
                //log error
                var logId = Guid.NewGuid().ToString();
                Logger.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-305",
                    ErrId = logId,
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Cirrus Plugin PollForSoftware exception:",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
            // Releases the guard so the next poll can run; the early return above leaves the flag
            // set because another poll owns it.
            pollingInProgress = 0;
            return result;
        }

        public async Task CheckAppConfig()
        {
            // If no poll has set the connection yet, config is null and the method only logs.
            var config = _connection?.GetAppConfig();

            if (config == null)
            {
                Logger.Info(new LogMessage()
                {
                    Message = "Unable to get AppConfig",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                return;
            }

            // The value is stored as it comes: 60 is written as 60 into ExecutingInterval, which
            // the task defaults fill in minutes. Zero or below leaves the interval untouched.
            if (config.SlowPollingFrequencyMin > 0)
            {
                var plugins = await Repository.SelectAsync<Core.Models.PluginTask>().ConfigureAwait(false);
                if(plugins != null)
                {
                    // Matched on this exact name string; if no plugin row carries it, no interval
                    // is changed.
                    var cirrusPlugin = plugins.FirstOrDefault(pt => pt.Name == "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask");
                    if (cirrusPlugin != null)
                    {
                        // The task's configuration row, by its ConfigurationId; if there is none,
                        // task is null and the next line throws into the caller's catch.
                        var task = (await Repository.SelectAsync<PluginTaskConfiguration>().ConfigureAwait(false)).FirstOrDefault(ptc => ptc.Id == cirrusPlugin.ConfigurationId);
                        task.ExecutingInterval = config.SlowPollingFrequencyMin;
                        await Repository.UpdateAsync(task).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                Logger.Info(new LogMessage()
                {
                    Message = "AppConfig.SlowPollingFrequencyMin is zero or a negative number",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        private async Task CheckForEntitlements()
        {
            
            // Each result from ProcessEntitlements feeds the next step; an empty list skips all of
            // them, including the notification.
            var entitlements = ProcessEntitlements.GetEntitlements(_connection, _platinumEventSender, Repository, _registryHelper);
            if (entitlements.Count > 0)
            {

                //processes items from cirrus that need to be downloaded
                var installedSoftware = await Repository.SelectAsync<ClientApplication>().ConfigureAwait(false);
                // Uses the installed applications read just above and the download id given to the
                // constructor.
                var processedDataContract = ProcessEntitlements.ProcessDownloads(entitlements, _connection, _downloadId, installedSoftware, _platinumEventSender, Repository, _registryHelper);

                //items that were downloaded, but are the computer already has the installed software.
                var dlsUsed = ProcessEntitlements.CheckForInstalledSoftware(entitlements, processedDataContract);

                //updated repository with all items queued to download, and/or were usable already
                RepositoryUpdate.UpdateRepository(processedDataContract, dlsUsed, entitlements,
                    Repository, Logger, _platinumEventSender);

                _ngaPluginNotification.NGAPluginRegistryNotification();

            }

        }
    }
}
