/*
 * Builds the Quartz.NET schedule on one shared scheduler, which is taken from the default factory
 * the first time the class is used. CreateSchedule first clears every job in groups whose name
 * contains TaskGroupName. It then adds one job per plugin task through SchedulePluginTaskJob,
 * three fixed maintenance jobs that repeat forever, and a UI launcher job whose repeat count comes
 * from the latest Application row. GetNextExecutionTime sets each plugin task's first firing on
 * its interval grid after its last run, so a restart keeps a task on that grid.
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
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace Torritix.D3.Scheduler.QuartzNet
{
    public static class Converter
    {
        public const string TaskGroupName = "ScheduleTasksGroup";

        static readonly IScheduler Scheduler;

        /// <summary>
        /// This blocks on .Result once, when the type is initialized; a failure here surfaces as a
        /// TypeInitializationException on any later use of the class.
        /// </summary>
        static Converter()
        {
            Scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
        }

        static IScheduler GetScheduler()
        {
            return Scheduler;
        }

        public static async Task<IScheduler> CreateSchedule(ILoader loader, IClientDataRepository repository,
            IWin32Logging logger, List<TaskSchedule> scheduledTasks)
        {
            var scheduler = GetScheduler();

            // GroupContains matches by substring, so any group whose name includes
            // ScheduleTasksGroup is cleared too. Deleting first is needed because Quartz rejects
            // scheduling a job whose key already exists, and a second call would otherwise hit
            // that.
            var jobGroupMatcher = GroupMatcher<JobKey>.GroupContains(TaskGroupName);
            var jobKeys = (await scheduler.GetJobKeys(jobGroupMatcher).ConfigureAwait(false)).ToList();
            await scheduler.DeleteJobs(jobKeys);
            // A null list adds no plugin jobs, but the fixed jobs below are still scheduled.
            scheduledTasks?.ForEach(t =>
            {
                var pluginName = t.PluginName;
                var pluginTaskName = t.PluginTaskName;
                var pluginTaskExecutionInterval = t.ExecutingInterval;
                var pluginTaskLastRunTime = t.LastRunTime;
                SchedulePluginTaskJob(pluginName, pluginTaskName, pluginTaskExecutionInterval, pluginTaskLastRunTime,
                    repository, logger, loader);
            });

            var installUpdatePluginJobStartInterval = Constants.Scheduler.Release.InstallUpdatePluginJobStartAtMinutes; //Minutes
            var installUpdatePluginJobInterval = Constants.Scheduler.Release.InstallUpdatePluginJobIntervalMinutes; //Mintues
            var installUpdatePluginJobIdentity = "InstallUpdatePluginJob";
            var installUpdatePluginTriggerIdentity = "InstallUpdatePluginJobTrigger";
            var installUpdatePluginJob = JobBuilder.Create<InstallUpdatePluginJob>()
                .WithIdentity(installUpdatePluginJobIdentity, TaskGroupName).Build();
            // The start delay and repeat interval are minutes taken from constants. With fire-now
            // misfire handling, a missed firing runs as soon as the scheduler can run it.
            var installUpdatePluginTrigger = TriggerBuilder.Create()
                .WithIdentity(installUpdatePluginTriggerIdentity, TaskGroupName)
                .StartAt(DateTime.Now.AddMinutes(installUpdatePluginJobStartInterval))
                .WithSimpleSchedule(s =>
                {
                    s.WithInterval(TimeSpan.FromMinutes(installUpdatePluginJobInterval)).RepeatForever()
                        .WithMisfireHandlingInstructionFireNow();
                }).Build();
            await scheduler.ScheduleJob(installUpdatePluginJob, installUpdatePluginTrigger).ConfigureAwait(false);

            var updateSchedulerJobStartInterval = Constants.Scheduler.Release.UpdateSchedulerJobStartAtMinutes;
            var updateSchedulerJobInterval = Constants.Scheduler.Release.UpdateSchedulerJobIntervalMinutes;
            var updateSchedulerJobIdentity = "UpdateSchedulerJob";
            var updateSchedulerTriggerIdentity = "UpdateSchedulerTrigger";
            var updateSchedulerJob = JobBuilder.Create<UpdateSchedulerJob>()
                .WithIdentity(updateSchedulerJobIdentity, TaskGroupName).Build();
            var updateSchedulerTrigger = TriggerBuilder.Create().WithIdentity(updateSchedulerTriggerIdentity, TaskGroupName)
                .StartAt(DateTime.Now.AddMinutes(updateSchedulerJobStartInterval))
                .WithSimpleSchedule(s =>
                {
                    s.WithInterval(TimeSpan.FromMinutes(updateSchedulerJobInterval)).RepeatForever()
                        .WithMisfireHandlingInstructionFireNow();
                }).Build();
            await scheduler.ScheduleJob(updateSchedulerJob, updateSchedulerTrigger).ConfigureAwait(false);

            var updatePluginInformationJobStartInterval = Constants.Scheduler.Release.UpdatePluginInformationJobStartAtMinutes;
            var updatePluginInformationJobInterval = Constants.Scheduler.Release.UpdatePluginInformationJobIntervalMinutes;
            var updatePluginInformationJobIdentity = "UpdatePluginInformationJob";
            var updatePluginInformationTriggerIdentity = "UpdatePluginInformationTrigger";
            var updatePluginInformationJob = JobBuilder.Create<UpdatePluginInformationJob>()
                .WithIdentity(updatePluginInformationJobIdentity, TaskGroupName).Build();
            var updatePluginInformationTrigger = TriggerBuilder.Create()
                .WithIdentity(updatePluginInformationTriggerIdentity, TaskGroupName)
                .StartAt(DateTime.Now.AddMinutes(updatePluginInformationJobStartInterval))
                .WithSimpleSchedule(s =>
                {
                    s.WithInterval(TimeSpan.FromMinutes(updatePluginInformationJobInterval)).RepeatForever()
                        .WithMisfireHandlingInstructionFireNow();
                }).Build();
            await scheduler.ScheduleJob(updatePluginInformationJob, updatePluginInformationTrigger).ConfigureAwait(false);

            var uiLauncherRepeatCount = await GetUILaucherRepeatCount(repository);
            var uiLauncherJobStartInterval = Constants.Scheduler.Release.UILauncherJobStartAtMinutes; //Minutes
            var uiLauncherJobInterval = Constants.Scheduler.Release.UILauncherJobIntervalMinutes; //Mintues
            var uiLauncherJobIdentity = "UILauncherJob";
            var uiLauncherTriggerIdentity = "UILauncherJobTrigger";
            // -1 means no launches remain, so no UI launcher job is added. Otherwise
            // WithRepeatCount(n) gives n + 1 firings, e.g. 0 fires once and 3 fires four times.
            if (uiLauncherRepeatCount > -1)
            {
                var uILauncherJob = JobBuilder.Create<UILauncherJob>()
                    .WithIdentity(uiLauncherJobIdentity, TaskGroupName).Build();
                var uiLauncherTrigger = TriggerBuilder.Create().WithIdentity(uiLauncherTriggerIdentity, TaskGroupName)
                    .StartAt(DateTime.Now.AddMinutes(uiLauncherJobStartInterval))
                    .WithSimpleSchedule(s =>
                    {
                        s.WithInterval(TimeSpan.FromMinutes(uiLauncherJobInterval)).WithRepeatCount(uiLauncherRepeatCount)
                            .WithMisfireHandlingInstructionFireNow();
                    }).Build();
                await scheduler.ScheduleJob(uILauncherJob, uiLauncherTrigger).ConfigureAwait(false);
            }

            // No Start call is made here; the scheduler is returned with its jobs registered.
            return scheduler;
        }

        /// <summary>
        /// Wraps one plugin task in a generic Job, whose data map hands it the plugin and task
        /// names plus the live loader and repository objects. Job and trigger keys come from the
        /// task name alone, so two tasks with the same name would clash in the group. The interval,
        /// in minutes, sets both the first firing through GetNextExecutionTime and the repeat
        /// period.
        /// </summary>
        public static void SchedulePluginTaskJob(string pluginName, string pluginTaskName, double pluginTaskExecutionInterval,
            DateTime pluginTaskLastRunTime, IClientDataRepository repository, IWin32Logging logger, ILoader loader)
        {
            var jobDataMap = new JobDataMap
            {
                {"PluginName", pluginName},
                {"PluginTaskName", pluginTaskName},
                {"Loader", loader},
                {"Repository", repository}
            };
            var jobIdentity = $"{pluginTaskName}Job";
            var triggerIdentity = $"{pluginTaskName}Trigger";

            var job = JobBuilder.Create<Job>().WithIdentity(jobIdentity, TaskGroupName).SetJobData(jobDataMap)
                .Build();
            var executionTime = GetNextExecutionTime(pluginTaskLastRunTime, pluginTaskExecutionInterval);
            var trigger = TriggerBuilder.Create().WithIdentity(triggerIdentity, TaskGroupName)
                .StartAt(executionTime)
                .WithSimpleSchedule(s =>
                {
                    s.WithInterval(TimeSpan.FromMinutes(pluginTaskExecutionInterval)).RepeatForever()
                        .WithMisfireHandlingInstructionFireNow();
                }).Build();
            Scheduler.ScheduleJob(job, trigger);

            // Logging is optional, and a null logger just skips the message. The time is UTC
            // because GetNextExecutionTime returns UTC.
            if (logger != null)
                logger.Debug(new LogMessage
                {
                    Message = $@"NextExecutionTime(UTC) for {pluginTaskName}: {executionTime}",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
        }

        /// <summary>
        /// Takes the Application row with the highest Id; Last throws if there are no rows. The
        /// remaining count is the max minus the launches already recorded minus one, matching
        /// Quartz counting repeats after the first firing. A missing count, or a result outside
        /// -1..3, yields -1. E.g. if the max were 5 and 2 launches were recorded, 5 - 2 - 1 = 2
        /// repeats, which is three firings.
        /// </summary>
        private static async Task<int> GetUILaucherRepeatCount(IClientDataRepository repository)
        {
            var appLatest = (await repository.SelectAsync<Application>().ConfigureAwait(false)).OrderBy(x => x.Id).Last();
            var uiLauncherRemainingScheduleCount = appLatest.UILauncherCount.HasValue
                ? Constants.Uwp.UILauncherMaxCount - appLatest.UILauncherCount.Value - 1
                : -1;
            return uiLauncherRemainingScheduleCount < -1 || uiLauncherRemainingScheduleCount > 3
                ? -1
                : uiLauncherRemainingScheduleCount;
        }
        
        /// <summary>
        /// Returns the first point strictly after now on the grid lastRunTime + k × interval, in
        /// minutes and UTC. A never-run task (MinValue), a last run in the future or a non-positive
        /// interval fires immediately instead. ToUniversalTime treats a DateTime of Unspecified
        /// kind as local time.
        /// </summary>
        public static DateTime GetNextExecutionTime(DateTime lastRunTime, double taskInterval)
        {
            if (lastRunTime == DateTime.MinValue || lastRunTime.ToUniversalTime() > DateTime.UtcNow || taskInterval <= 0)
                return DateTime.UtcNow;
            var multiplier = 100; //It can cover up to 100 years
            var nextRunTime = lastRunTime.ToUniversalTime();
            // Steps forward by multiplier intervals while the result stays at or before now; on
            // overshooting, it steps back and halves the multiplier (100, 50, 25, 12, 6, 3, 1, 0).
            // It ends on the last grid point not after now. E.g. last run 10:00, interval 60, now
            // 12:30: the larger steps all overshoot, multiplier 1 reaches 11:00 and 12:00, 13:00
            // overshoots, and the loop ends at 12:00.
            while (multiplier > 0)
            {
                var tempRunTime = nextRunTime;
                nextRunTime = nextRunTime.Add(TimeSpan.FromMinutes(multiplier * taskInterval));
                if (nextRunTime <= DateTime.UtcNow)
                    continue;
                nextRunTime = tempRunTime;
                multiplier = multiplier / 2;
            }
            // Moves from the last grid point at or before now to the next one, which is always
            // after now; in the example this gives 13:00.
            nextRunTime = nextRunTime.Add(TimeSpan.FromMinutes(taskInterval));

            return nextRunTime;
        }

    }
}
