/*
 * Gives the client a device identity by setting a new GUID on its most recent configuration record
 * when that record has none, then saving it and logging the new id.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Gives the client its identity: a new DeviceIdentifier on the latest ClientConfiguration
    /// when it has none.
    /// </summary>
    public static class ClientIdHelper
    {
        public static async Task GenerateClientIdIfNull(IClientDataRepository repository, IWin32Logging logger)
        {
            // "Most recent" means highest Id; every configuration is loaded and ordered in memory
            // to find it.
            var configuration = (await repository.SelectAsync<ClientConfiguration>().ConfigureAwait(false))
                .OrderBy(x => x.Id).LastOrDefault();
            // With no configuration, or one already identified, nothing is written, so repeated
            // calls keep the first GUID.
            if (configuration == null || configuration.DeviceIdentifier != null)
            {
                return;
            }

            configuration.DeviceIdentifier = Guid.NewGuid();
            configuration.UpdateDate = DateTime.UtcNow;
            await repository.UpdateAsync(configuration).ConfigureAwait(false);
            // A null logger skips logging; the update has already been saved.
            logger?.Info(new LogMessage { Message = "Generated client id " + configuration.DeviceIdentifier, MethodBase = MethodBase.GetCurrentMethod() });
        }
    }
}
