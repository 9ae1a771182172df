using System;
using Torritix.D3.Core.Common;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Interface contract for Event Platinum telemetry sender plugin.
    /// </summary>
    public interface IPlatinumEventSender: IDisposable
    {
        /// <summary>
        /// Entry point for invoking Event Platinum telemetry sender plugin.
        /// </summary>
        /// <param name="context">PluginContext object containing inputs for telemetry sender.</param>
        void SendEventTelemetryPlugin(PluginContext context = null);
    }
}
