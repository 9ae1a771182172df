/*
 * A plugin task that runs one software poll, by default every 7 days. Each run builds a new
 * CirrusManager with the injected services and the download id taken from the run's context, then
 * awaits PollForSoftware and returns its result. Exceptions are logged under CRSPGN-301, and the
 * run returns Inconclusive.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public sealed class CirrusPluginTask : PluginTask
    {
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;

        private readonly IRegistryHelper _registryHelper;
        private readonly INGAPluginNotification _ngaPluginNotification;

        [ImportingConstructor]
        public CirrusPluginTask(IClientDataRepository repository, 
            IWin32Logging logger, 
            IPlatinumEventSender platinumEventSender, 
            IRegistryHelper registryHelper,
            INGAPluginNotification ngaPluginNotificatioin) : base(repository, logger)
        {
            DefaultConfiguration.UiTemplate = Core.UiTemplateTypeEnum.Software;
            // This is only the default; CheckAppConfig may later write the service's polling
            // frequency into this task's stored configuration.
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromMinutes(10080).TotalMinutes; //7 days in minutes
            _platinumEventSender = platinumEventSender;
            _registryHelper = registryHelper;
            _ngaPluginNotification = ngaPluginNotificatioin;
            
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            var result = new RulesetResult { Outcome = Outcome.Inconclusive };
            var downloadId = "";
            // Without a context, the manager gets an empty download id.
            if (context != null)
            {
                // This runs before the try, so if the lookup or the cast throws, the exception
                // reaches the caller instead of the log below.
                downloadId = (string)context.Parameters["Download"];
            }

            try
            {
                // A new manager is built for each run; overlapping runs still poll only once
                // because the manager's guard is static.
                CirrusManager manager = new CirrusManager(Repository, Logger, _platinumEventSender, _registryHelper, _ngaPluginNotification, downloadId);
                // A poll skipped by that guard also comes back Inconclusive.
                result = await manager.PollForSoftware();
            }
            catch (Exception ex)
            {
                //log error
                var logId = Guid.NewGuid().ToString();
                Logger.Error(new LogMessage()
                {
                    CmpName = Core.Constants.LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-301",
                    ErrId = logId,
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Error polling for software",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            return result;
        }
    }
}
