/*
 * Base for managers that gather metadata records and then save them. Subclasses use the shared
 * repository and logger, which MEF composition may set or replace.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.MetadataManager
{
    public abstract class MetadataManagerBase
    {
        [Import(AllowRecomposition = true)]
        protected IWin32Logging Logger { get; set; }

        [Import(AllowRecomposition = true)]
        protected IClientDataRepository Repository { get; set; }

        protected MetadataManagerBase(IClientDataRepository repository, IWin32Logging logger)
        {
            this.Logger = logger;
            this.Repository = repository;
        }

        public abstract Task<List<Core.Models.Metadata>> GatherMetadata();

        /// <summary>
        /// Takes a list in the same form that GatherMetadata returns.
        /// </summary>
        public abstract Task SaveMetadata(List<Core.Models.Metadata> data);
    }
}
