using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.WinSvc.Controller;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    /// <summary>
    /// Daily job for installing or updating plug-ins. Plug-ins ship beside the service and are
    /// loaded by MEF, so there is nothing to install here; the run is only logged.
    /// </summary>
    public class InstallUpdatePluginJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            DependencyInjector.GetDependency<IWin32Logging>()?.Debug(new LogMessage { Message = "Execute InstallUpdatePluginJob: plugins are loaded by MEF, nothing to install", MethodBase = MethodBase.GetCurrentMethod() });
            context.Put(Constants.Scheduler.JobResultKey, new RulesetResult());
            return Task.CompletedTask;
        }
    }
}
