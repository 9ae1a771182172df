/*
 * Gathers plugin task schedules from the repository and passes them to Converter.CreateSchedule,
 * which replaces the scheduled jobs with them. GetTaskSchedules joins each task to its
 * configuration and plugin in memory. Before filtering, it stores a raised interval for the
 * message sync task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.PluginManager;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    public static class Helper
    {
        /// <summary>
        /// isService selects which side's tasks are scheduled, and the result is the shared
        /// scheduler from Converter.
        /// </summary>
        internal static async Task<IScheduler> CreateScheduledPluginTaskJobs(ILoader loader,
            IClientDataRepository repository, IWin32Logging logger, bool isService)
        {
            var taskSchedules = await GetTaskSchedules(isService, repository).ConfigureAwait(false);
            return await Converter.CreateSchedule(loader, repository, logger, taskSchedules).ConfigureAwait(false);
        }
        
        public static async Task<List<TaskSchedule>> GetTaskSchedules(bool isService, IClientDataRepository repository)
        {
            var tasks = await repository.SelectAsync<PluginTask>().ConfigureAwait(false);
            var configurations = await repository.SelectAsync<PluginTaskConfiguration>().ConfigureAwait(false);
            var plugins = await repository.SelectAsync<Plugin>().ConfigureAwait(false);

            var taskSchedules = new List<TaskSchedule>();
            foreach (var task in tasks)
            {
                // Joins are by id with FirstOrDefault, so a missing configuration or plugin gives
                // null and the filter below drops the task.
                var config = configurations.Where(c => c.Id == task.ConfigurationId).FirstOrDefault();
                var plugin = plugins.Where(p => p.Id == task.PluginTaskRefId).FirstOrDefault();
                // The interval is raised before the filter, so it is stored even for a task that
                // is not scheduled. The same config object is then read to build the schedule, so
                // the new interval takes effect at once.
                if (task.Name == "Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask" && config != null && config.ExecutingInterval != null)
                {
                    if (config.ExecutingInterval <= 15)
                    {
                        config.ExecutingInterval = 24 * 60; // set messagesync interval to 1 day
                        repository.Update(config);
                    }
                }
                // Only tasks with an interval, an enabled plugin and the right side are kept: UI
                // tasks when isService is false, non-UI tasks when it is true.
                if (config != null && config.ExecutingInterval != null && plugin != null && plugin.PluginState == PluginState.Enabled && task.IsUiTask != isService)
                {
                    var taskSchedule = new TaskSchedule
                    {
                        ExecutingInterval = config.ExecutingInterval.Value,
                        PluginName = plugin.Name,
                        PluginTaskName = task.Name,
                        LastRunTime = task.LastRunTime
                    };
                    taskSchedules.Add(taskSchedule);
                }
            }
            return taskSchedules;
        }
    }
}
