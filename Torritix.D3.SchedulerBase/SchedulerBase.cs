/*
 * Abstract base for schedulers: holds a loader, client data repository and logger, and forwards
 * Start to the subclass's OnStart, leaving pause, continue, stop and shutdown handling to
 * subclasses.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.PluginManager;

namespace Torritix.D3.SchedulerBase
{
    public abstract class SchedulerBase
    {
        #region imports and constructors

        /// <summary>
        /// AllowRecomposition lets the MEF container replace these after construction, overwriting
        /// the values the constructor supplied.
        /// </summary>
        [Import(AllowRecomposition = true)] protected ILoader Loader { get; set; }
        [Import(AllowRecomposition = true)] protected IClientDataRepository Repository { get; set; }
        [Import(AllowRecomposition = true)] protected IWin32Logging Logger { get; set; }

        protected SchedulerBase(ILoader loader, IClientDataRepository repository, IWin32Logging logger)
        {
            Loader = loader;
            Repository = repository;
            Logger = logger;
        }

        #endregion

        /// <summary>
        /// ConfigureAwait(false) keeps the continuation off the caller's synchronization context;
        /// isService is passed through unchanged.
        /// </summary>
        public async Task Start(bool isService = true) => await OnStart(isService).ConfigureAwait(false);
        public abstract Task OnStart(bool isService = true);
        public abstract void OnPause();
        public abstract void OnContinue();
        public abstract void OnStop();
        public abstract void OnShutdown();
    }
}
