/*
 * Registers the digital delivery plugin with MEF and sets its display fields. The injected
 * repository, logger, registry helper, event sender and notification are passed into its two
 * tasks: one polls for entitled software, and the other reports download and install states.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Localization;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    [Export(typeof(Plugin))]
    public sealed class CirrusPlugin : Plugin
    {
        [ImportingConstructor]
        public CirrusPlugin(IClientDataRepository repository, 
            IWin32Logging logger, 
            IRegistryHelper registryHelper, 
            [Import(typeof(IPlatinumEventSender))] IPlatinumEventSender platinumEventSender,
            INGAPluginNotification ngaPluginNotificatioin) : base(repository, logger)
        {
            Icon = "\xE71D";
            DisplayName = Strings.DigitalDelivery;
            Description = "Digital Delivery";
            DisplayName = Strings.DigitalDelivery;
            Description = "Digital Delivery";

            // Both tasks get the same repository and logger; only the poller needs the other
            // services.
            Tasks = new List<PluginTask>
            {
                new CirrusPluginTask(repository, logger, platinumEventSender, registryHelper, ngaPluginNotificatioin), 
                new CirrusPluginStatusTask(repository, logger)
            };
        }
    }
}
