/*
 * Creates Platinum instances from the repository and logger it was given, always asking for the
 * client's schedule to start; that request only takes effect when no shared client exists yet.
 */
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    public class PlatinumFactory : IPlatinumFactory
    {
        #region Constructor

        public PlatinumFactory(IClientDataRepository repository, IWin32Logging logger)
        {
            Repository = repository;
            Logger = logger;
        }

        #endregion

        public IClientDataRepository Repository { get; }

        public IWin32Logging Logger { get; }

        public IPlatinum GetNewInstance()
        {
            return new Platinum(Repository, Logger, true);
        }
    }
}
