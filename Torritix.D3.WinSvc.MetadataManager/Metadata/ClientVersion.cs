/*
 * Supplies the client version metadata: it reads every Application record and returns the version
 * of the one with the highest Id.
 */
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    public class ClientVersion : MetadataBase
    {
        private IClientDataRepository Repository { get; set; }

        /// <summary>
        /// Passing true as mustRetrieveEveryTime makes GetValue call GetNewValue every time instead
        /// of reusing the stored value.
        /// </summary>
        public ClientVersion(string existingValue, IClientDataRepository repository, IWin32Logging logger) 
            : base(existingValue, true, logger)
        {
            this.Repository = repository;
        }

        protected override async Task<string> GetNewValue()
        {
            // Stays empty when the repository returns no applications.
            string clientVersion = string.Empty;

            var applications = await this.Repository.SelectAsync<Application>().ConfigureAwait(false);
            if (applications.Any())
            {
                // Sorting by Id and taking the last picks the largest Id; for Ids 3, 7 and 5, the
                // version of Id 7 is returned.
                var application = applications.OrderBy(x => x.Id).Last();
                clientVersion = application.Version;
            }

            return clientVersion;
        }
    }
}
