using System;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.ServerValidation;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment.Client;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment
{
    public static class FulfillmentServiceUtils
    {
        /// <summary>
        /// A connection to the live services, or to the test server when the registry setting
        /// Debug_UseTestServerServices holds its base URL (e.g. http://127.0.0.1:8731/); its calls
        /// are checked by the program's server validator.
        /// </summary>
        public static IFulfillmentConnection CreateConnection()
        {
            var baseUrl = CirrusConstants.TorritixServicesBaseUrl;
            var testServer = new RegistryHelper().GetSetting(CirrusConstants.ConfigKey.Debug_UseTestServerServices, string.Empty);

            if (Uri.IsWellFormedUriString(testServer, UriKind.Absolute))
            {
                baseUrl = testServer;
            }

            return new FulfillmentConnection(baseUrl, DependencyInjector.GetDependency<IServerValidator>());
        }
    }
}
