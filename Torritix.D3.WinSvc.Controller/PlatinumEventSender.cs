using System.ComponentModel.Composition;
using Torritix.D3.Core.Common;
using Torritix.D3.WinSvc.PluginManager;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Sends a telemetry event by running the telemetry plugin task synchronously with the given
    /// context, as the service does for its own events.
    /// </summary>
    [Export(typeof(IPlatinumEventSender))]
    public class PlatinumEventSender : IPlatinumEventSender
    {
        private readonly ILoader _loader;

        [ImportingConstructor]
        public PlatinumEventSender(ILoader loader)
        {
            _loader = loader;
        }

        public void SendEventTelemetryPlugin(PluginContext context = null)
        {
            _loader.SyncExecute(
                "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPlugin",
                "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPluginTask",
                context);
        }

        public void Dispose()
        {
        }
    }
}
