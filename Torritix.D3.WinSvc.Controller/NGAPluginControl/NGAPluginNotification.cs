using System.ComponentModel.Composition;
using System.Linq;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using static Torritix.D3.Core.Constants;

namespace Torritix.D3.WinSvc.Controller.NGAPluginControl
{
    /// <summary>
    /// Publishes in the registry whether D3 has entitlements, and whether any is still to be shown
    /// to the user, after an entitlement or guidance check has updated the repository.
    /// </summary>
    [Export(typeof(INGAPluginNotification))]
    public class NGAPluginNotification : INGAPluginNotification
    {
        private readonly IClientDataRepository _repository;
        private readonly IRegistryHelper _registryHelper;

        [ImportingConstructor]
        public NGAPluginNotification(IClientDataRepository repository, IRegistryHelper registryHelper)
        {
            _repository = repository;
            _registryHelper = registryHelper;
        }

        public void NGAPluginRegistryNotification()
        {
            var applications = _repository.Select<ClientApplication>().ToList();

            _registryHelper.SaveSetting(RegistrySettings.D3HasEntitlements, applications.Any() ? 1 : 0);

            if (applications.Any(a => !a.NotificationDisplayed))
            {
                _registryHelper.SaveSetting(RegistrySettings.D3HasEntitlementsToShow, 1);
            }
            else if (_registryHelper.SettingExists(RegistrySettings.D3HasEntitlementsToShow))
            {
                _registryHelper.DeleteSetting(RegistrySettings.D3HasEntitlementsToShow);
            }
        }
    }
}
