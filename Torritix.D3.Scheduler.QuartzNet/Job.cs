/*
 * Runs one scheduled plug-in task and records the outcome. The job data map supplies the plug-in
 * and task names, along with a loader and a repository. The loader runs the task synchronously,
 * and a PluginLog row then records the timing, the success flag and the plug-in id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.PluginManager;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    /// <summary>
    /// Runs one plug-in task through the Loader, as scheduled by Converter, and records the run in
    /// a PluginLog row.
    /// </summary>
    public class Job : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            var jobDataMap = context.JobDetail.JobDataMap;
            var pluginName = jobDataMap.GetString(Constants.Scheduler.PluginNameJobKey);
            var pluginTaskName = jobDataMap.GetString(Constants.Scheduler.PluginTaskNameJobKey);
            // The loader and repository sit in the map as plain objects, so these casts throw if
            // the job was built without them.
            var loader = (ILoader)jobDataMap[Constants.Scheduler.LoaderJobKey];
            var repository = (IClientDataRepository)jobDataMap[Constants.Scheduler.RepositoryJobKey];

            // The start time is taken before SyncExecute, so the gap between StartDate and
            // CompleteDate spans the whole task run.
            var pluginLog = new PluginLog { PluginTaskName = pluginTaskName, StartDate = DateTime.UtcNow, CreateDate = DateTime.UtcNow };
            var result = loader.SyncExecute(pluginName, pluginTaskName);

            pluginLog.CompleteDate = DateTime.UtcNow;
            pluginLog.UpdateDate = DateTime.UtcNow;
            pluginLog.IsSuccess = result.Passed;
            // When no Plugin row has this name, PluginId is stored as 0.
            pluginLog.PluginId = (await repository.WhereAsync<Plugin>(p => p.Name == pluginName).ConfigureAwait(false)).FirstOrDefault()?.Id ?? 0;
            await repository.InsertAsync(pluginLog).ConfigureAwait(false);

            context.Put(Constants.Scheduler.JobResultKey, result);
            context.Put(Constants.Scheduler.JobPluginLogKey, pluginLog);
        }
    }
}
