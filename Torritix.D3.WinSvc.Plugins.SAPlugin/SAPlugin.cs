/*
 * Registers the SA plugin with MEF as an export of Plugin. Its importing constructor receives its
 * dependencies from the composition container, hands the repository and logger to the base Plugin,
 * and passes everything to one SAPluginTask.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.ServerValidation;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI;
using Torritix.D3.WinSvc.Plugins.SAPlugin.Repository;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin
{
    [Export(typeof(Plugin))]
    public sealed class SAPlugin : Plugin
    {
        [ImportingConstructor]
        public SAPlugin(
            IClientDataRepository repository, IRepositoryUpdate repositoryUpdate, IWin32Logging logger,
            [Import(typeof(IPlatinumEventSender))] IPlatinumEventSender platinumEventSender,
            IGuidanceAPIConnection guidanceAPIConnection, IGuidanceAPI guidanceAPI,
            IServiceTagHelper serviceTagHelper, IRegistryHelper registryHelper,
            INetworkInterfaceWrapper networkInterfaceWrapper, INGAPluginNotification  ngaPluginNotificatioin, IServerValidator serverValidator)

            : base(repository, logger)
        {
            // Tasks holds a single task. Apart from the repository and logger, every dependency is
            // used only by that task, which builds a GuidanceManager from them on each run.
            Tasks = new List<PluginTask>()
            {
                new SAPluginTask(repository,
                logger,
                platinumEventSender,
                guidanceAPIConnection,
                guidanceAPI,
                repositoryUpdate,
                serviceTagHelper,
                registryHelper, networkInterfaceWrapper, ngaPluginNotificatioin, serverValidator

            )
        };
        }
    }

}
