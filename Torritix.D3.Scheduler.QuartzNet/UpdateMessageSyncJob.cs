/*
 * Runs as a scheduled job that shortens the message sync task's trigger to match its configured
 * interval. It reads the repository from the job data map and looks up the task's simple trigger
 * in ScheduleTasksGroup. It then compares the trigger's repeat interval in minutes with
 * ExecutingInterval from the plugin's stored task configuration. The outcome is stored in the
 * execution context under JobResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    public class UpdateMessageSyncJob : IJob
    {
        public const string MessageSyncPluginName = "Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPlugin";
        public const string MessageSyncPluginTask = "Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask";

        public async Task Execute(IJobExecutionContext context)
        {
            var result = new RulesetResult();
            // The result starts as CriticalFailure; a run that gets through is reported as
            // Success, one that throws as RecoverableFailure.
            result.Outcome = Outcome.CriticalFailure;

            var jobDataMap = context.JobDetail.JobDataMap;
            try
            {
                var repository = (IClientDataRepository)jobDataMap["Repository"];
                
                var scheduler = context.Scheduler;
                var currentGroupNames = scheduler.GetTriggerGroupNames();

                // A trigger that is not found comes back null, which fails on the next line and
                // ends in the catch as a RecoverableFailure.
                var trigger = (ISimpleTrigger)await scheduler.GetTrigger(new TriggerKey($"{MessageSyncPluginTask}Trigger", "ScheduleTasksGroup"));

                var currentInterval = trigger.RepeatInterval.TotalMinutes;

                // get executing interval(minute) of task from configuration
                var plugin = (await repository
                    .SelectAsync<Plugin>().ConfigureAwait(false))
                    .Single(p => p.Name.Equals(MessageSyncPluginName, StringComparison.OrdinalIgnoreCase));
                // Single throws when there is no matching plugin or task, or more than one; the
                // plugin name is matched ignoring case, but the task name must match exactly.
                var task = plugin.Tasks.Single(t => t.Name.Equals(MessageSyncPluginTask));

                var databaseInterval = task.Configuration.ExecutingInterval;
                // Only a shorter configured interval reschedules: with a 60-minute trigger, 15
                // gives a 15-minute trigger repeating forever, while 90 or no value leaves it at
                // 60.
                if (databaseInterval.HasValue && databaseInterval.Value < currentInterval)
                {
                    var newTrigger = trigger.GetTriggerBuilder().WithSimpleSchedule(s =>
                    {
                        s.WithInterval(TimeSpan.FromMinutes(databaseInterval.Value))
                            .RepeatForever();
                    }).Build();

                    await scheduler.RescheduleJob(trigger.Key, newTrigger);
                }

                result.Outcome = Outcome.Success;
            }
            catch (Exception)
            {
                result.Outcome = Outcome.RecoverableFailure;
            }

            // The result is stored on every path, including after a caught exception.
            context.Put("JobResult", result);
        }
    }
}
