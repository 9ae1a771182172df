/*
 * Runs a periodic plugin task that collects metadata through the injected MetadataManagerBase and
 * then stores it. The constructor sets the default run interval and keeps the manager. ExecuteTask
 * gathers first and hands the gathered data straight to SaveMetadata, so saving starts only after
 * gathering completes. Failures from either step are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.WinSvc.MetadataManager;
using Constants = Torritix.D3.Core.Constants.LocalSettings;
using Torritix.D3.Core.Common;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Repository;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.Plugins.MetadataPlugin
{
    public sealed class MetadataPluginTask : PluginTask
    {
        public MetadataManagerBase MetadataManager { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPluginTask"/> class. 
        /// </summary>
        /// <param name="repository">repository.</param>
        /// <param name="logger">logger.</param>
        /// <param name="metadataManager">MetadataManager.</param>
        [ImportingConstructor]
        public MetadataPluginTask(IClientDataRepository repository, IWin32Logging logger, MetadataManagerBase metadataManager)
            : base(repository, logger)
        {
            // The interval is held in minutes: two days gives 2 × 24 × 60 = 2880.
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(2).TotalMinutes;

            MetadataManager = metadataManager;
        }

        /// <summary>
        /// This is the task class for fetching MetaData.
        /// </summary>
        /// <param name="context">context.</param>
        /// <returns>result.</returns>
        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            RulesetResult result = new RulesetResult();

            try
            {
                Logger.Debug(new LogMessage
                {
                    Message = "MetadataPluginTask start",
                    MethodBase = MethodBase.GetCurrentMethod(),
                });

                var metadatas = await MetadataManager.GatherMetadata().ConfigureAwait(false);

                // This runs only if gathering succeeded. An exception from either call skips the
                // end log and goes to the catch block.
                await MetadataManager.SaveMetadata(metadatas).ConfigureAwait(false);

                Logger.Debug(new LogMessage
                {
                    Message = "MetadataPluginTask end",
                    MethodBase = MethodBase.GetCurrentMethod(),
                });
            }
            catch (Exception ex)
            {
                // Each logged error gets a new GUID, so separate occurrences of the same error
                // code can be told apart. The exception is not rethrown.
                Logger.Error(new LogMessage
                {
                    CmpName = Constants.MetadataPluginError,
                    ErrCode = "MTDTPGN-380",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Error collecting Metadata",
                    MethodBase = MethodBase.GetCurrentMethod(),
                });
            }

            // The same new RulesetResult is returned after success or failure, since nothing in
            // this method sets any of its fields.
            return result;
        }
    }
}
