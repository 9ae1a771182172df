/*
 * Runs a MEF-exported plugin whose only task sends a telemetry event flagged as a heartbeat, then
 * writes an info log entry. The plugin builds that task in its constructor, passing on the
 * repository, logger and event sender it imports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;

namespace Torritix.D3.WinSvc.Plugins.HeartBeatPlugin
{
    [Export(typeof(Plugin))]
    public sealed class HeartBeatPlugin : Plugin
    {
        [ImportingConstructor]
        public HeartBeatPlugin(IClientDataRepository repository, IWin32Logging logger,
            [Import(typeof(IPlatinumEventSender))] IPlatinumEventSender platinumEventSender) : base(repository, logger)
        {
            Tasks = new List<PluginTask>{new HeartBeatPluginTask(repository, logger, platinumEventSender)};
        }
    }

    public sealed class HeartBeatPluginTask : PluginTask
    {
        /// <summary>
        /// Set by the constructor; the recomposable import lets MEF replace it later.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IPlatinumEventSender _platinumEventSender;
        
        [ImportingConstructor]
        public HeartBeatPluginTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender) 
            : base(repository, logger)
        {
            DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            // The interval is in minutes, so 15 days gives 21600.
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(15).TotalMinutes;
            DefaultConfiguration.MinimumMessageSyncInterval = null;
            _platinumEventSender = platinumEventSender;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            var result = new RulesetResult() { Outcome = Outcome.Success };
            // The incoming context is ignored; a fresh one carries only the HeartBeat flag set to
            // true.
            var pluginContext = new PluginContext() {Parameters = new Dictionary<string, object>(){{"HeartBeat", true}}};
            // This call is outside the try, so a send failure propagates instead of returning
            // Success.
            _platinumEventSender.SendEventTelemetryPlugin(pluginContext);

            // Logging failures are swallowed so the task still returns Success.
            try
            {
                Logger.Info(new LogMessage { Message = "logging heartbeat now.", MethodBase = MethodBase.GetCurrentMethod() });
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
