/*
 * Trims the Error and PluginLog stores so that only a configured minimum of the most recently
 * updated rows are kept. The plugin framework calls ExecuteTask, which runs TruncateTables. That
 * method awaits the Error cleanup and then the PluginLog cleanup, one after the other. Each
 * cleanup loads every row of its type, orders the rows newest first by UpdateDate and deletes from
 * the tail of that list, so the oldest rows go first. A separate helper inserts batches of sample
 * rows to fill the stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Plugins.GarbageCollectionPlugin
{
    public sealed class GarbageCollectionPluginRepositoryCleanupTask : PluginTask
    {
        [ImportingConstructor]
        public GarbageCollectionPluginRepositoryCleanupTask(IClientDataRepository repository, IWin32Logging logger) : base(
            repository, logger)
        {
            // Set default configuration custom values
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(3).TotalMinutes;
        }

        /// <summary>
        ///     Task's custom logic goes here.
        /// </summary>
        /// <param name="context">Plugin's context</param>
        /// <returns>Ruleset's execution result.</returns>
        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // The context argument is not used; the result comes only from the table cleanup.
            return await TruncateTables();
        }

        /// <summary>
        ///     Method to clean up redundant Error and PluginLog records
        /// </summary>
        /// <returns> The task result. </returns>
        private async Task<RulesetResult> TruncateTables()
        {
            // This fresh result is what the task reports; the results returned by the two cleanup
            // methods are not merged into it.
            RulesetResult result = new RulesetResult();

            await TruncateErrors();
            await TruncatePluginLog();

            return result;
        }

        /// <summary>
        ///     Method to clean up Error records
        /// </summary>
        /// <returns> The task result. </returns>
        private async Task<RulesetResult> TruncateErrors()
        {
            RulesetResult result = new RulesetResult();

            IEnumerable<Error> oldErrors = await Repository.SelectAsync<Error>().ConfigureAwait(false);
            List<Error> sortedErrors = oldErrors.ToList().OrderByDescending(x => x.UpdateDate).ToList();
            int errorCount = oldErrors.ToList().Count;
            // Number of surplus rows: with 150 errors and a minimum of 100 this is 50; at or below
            // the minimum it is zero or negative, and nothing is deleted.
            int resultsToClean = errorCount - GarbageCollection.MinErrorCountForTruncation;

            if (resultsToClean > 0)
            {
                for (int i = 0; i < resultsToClean; i++)
                {
                    // Indexing from the end of the descending list picks the oldest rows: for 150
                    // rows and 50 to clean, i runs from 0 to 49 and takes indices 149 down to 100,
                    // keeping the 100 newest.
                    var error = sortedErrors[errorCount - 1 - i];
                    Repository.Delete<Error>(error);
                }
            }

            return result;
        }

        /// <summary>
        ///     Method to clean up PluginLog records
        /// </summary>
        /// <returns> The task result. </returns>
        private async Task<RulesetResult> TruncatePluginLog()
        {
            RulesetResult result = new RulesetResult();

            IEnumerable<PluginLog> oldPluginLog = await Repository.SelectAsync<PluginLog>().ConfigureAwait(false);
            List<PluginLog> sortedPluginLog = oldPluginLog.ToList().OrderByDescending(x => x.UpdateDate).ToList();
            int pluginLogCount = oldPluginLog.ToList().Count;
            // Same rule as for errors, using the PluginLog minimum.
            int resultsToClean = pluginLogCount - GarbageCollection.MinPluginLogCountForTruncation;
            if (resultsToClean > 0)
            {
                for (int i = 0; i < resultsToClean; i++)
                {
                    var pluginLog = sortedPluginLog[pluginLogCount - 1 - i];
                    Repository.Delete<PluginLog>(pluginLog);
                }
            }

            return result;
        }

        private async Task<RulesetResult> FeedData()
        {
            RulesetResult result = new RulesetResult();
            // Each pass inserts one Error and one PluginLog, so at most 120 pairs; the log rows
            // are dated ten days back.
            for (int j = 0; j < 120; j++)
            {
                // A failing insert is swallowed so the loop goes on; if the Error insert throws,
                // that pass's PluginLog insert is skipped.
                try
                {

                    Error error = new Error()
                    {
                        CreateDate = DateTime.UtcNow,
                        UpdateDate = DateTime.UtcNow,
                        Type = "Test Error",
                        Message = "ChangedError1",
                        IsDeleted = false
                    };

                    PluginLog pluginLog = new PluginLog()
                    {
                        PluginId = 1,
                        PluginTaskName = "SamplePlugnTask",
                        StartDate = DateTime.UtcNow.AddDays(-10),
                        CreateDate = DateTime.UtcNow.AddDays(-10),
                        UpdateDate = DateTime.UtcNow.AddDays(-10),
                        IsDeleted = false,
                        IsSuccess = true,
                        WasKilled = false
                    };

                    await Repository.InsertAsync<Error>(error).ConfigureAwait(false);
                    await Repository.InsertAsync(pluginLog).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }

            return result;
        }
    }
}
