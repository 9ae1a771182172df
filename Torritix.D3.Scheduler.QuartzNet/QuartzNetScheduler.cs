using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.PluginManager;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    /// <summary>
    /// The service's scheduler: builds the Quartz jobs from the stored plug-in tasks and starts
    /// Quartz.
    /// </summary>
    [Export(typeof(SchedulerBase.SchedulerBase))]
    public class QuartzNetScheduler : SchedulerBase.SchedulerBase
    {
        private IScheduler _scheduler;

        [ImportingConstructor]
        public QuartzNetScheduler(ILoader loader, IClientDataRepository repository, IWin32Logging logger)
            : base(loader, repository, logger)
        {
        }

        public override async Task OnStart(bool isService = true)
        {
            // Registration writes the plug-in rows that the schedule is read from.
            Loader.RegisterPlugins();
            _scheduler = await Helper.CreateScheduledPluginTaskJobs(Loader, Repository, Logger, isService).ConfigureAwait(false);
            await _scheduler.Start().ConfigureAwait(false);
        }

        public override void OnPause() => _scheduler?.PauseAll().Wait();

        public override void OnContinue() => _scheduler?.ResumeAll().Wait();

        public override void OnStop() => OnShutdown();

        public override void OnShutdown() => _scheduler?.Shutdown().Wait();
    }
}
