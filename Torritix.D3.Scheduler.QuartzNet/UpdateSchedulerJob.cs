/*
 * Quartz job that first applies pending interval-change messages to plugin task configurations,
 * then brings the scheduler's plugin task triggers in line with the stored tasks. Execute resolves
 * the logger, repository and loader. It then calls ProcessMessages, which gets its work list from
 * GetMessagesFromRepo, and only afterwards ExecuteUpdateSchedulerJob, so intervals changed by
 * messages in this run are already stored when triggers are compared. ExecuteUpdateSchedulerJob
 * unschedules triggers with no matching task, creates missing triggers for enabled plugins,
 * removes those of disabled plugins and rebuilds those whose interval changed. An exception at any
 * point ends the run and is only logged.
 */
namespace Torritix.D3.Scheduler.QuartzNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using global::Quartz;
    using global::Quartz.Impl.Matchers;

    using Torritix.D3.Core;
    using Torritix.D3.Core.Common;
    using static Torritix.D3.Core.Constants;
    using Torritix.D3.Core.Extensions;
    using Torritix.D3.Core.Logging;
    using Torritix.D3.Core.Models;
    using Torritix.D3.Repository;
    using Torritix.D3.WinSvc.Controller;
    using Torritix.D3.WinSvc.PluginManager;

    public class UpdateSchedulerJob : IJob
    {
        /// <summary>
        /// These three dependencies are set only inside Execute; the helper methods rely on Execute
        /// having assigned them before they run.
        /// </summary>
        IWin32Logging Logger { get; set; }

        IClientDataRepository Repository { get; set; }

        ILoader Loader { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                this.Logger = DependencyInjector.GetDependency<IWin32Logging>();
                this.Repository = DependencyInjector.GetDependency<IClientDataRepository>();
                this.Loader = DependencyInjector.GetDependency<ILoader>();

                Logger?.Debug(new LogMessage { Message = "Execute UpdateSchedulerJob", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                await ProcessMessages();

                await ExecuteUpdateSchedulerJob(context);
            }
            catch (Exception e)
            {
                // Any exception from either step ends the run here. It is logged under
                // JOBSCHED-440 with a fresh error id and is not rethrown, so the returned task
                // completes normally.
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.JobSchedulerError,
                    ErrCode = "JOBSCHED-440",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    Message = "Error updating scheduler",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Applies each pending message's requested interval to its plugin task configuration and
        /// records the outcome on the message; no message is saved until the whole loop has
        /// finished.
        /// </summary>
        async Task ProcessMessages()
        {
            var messagesFromRepo = await GetMessagesFromRepo();

            if (messagesFromRepo == null)
                return;

            foreach (var message in messagesFromRepo)
            {
                // Message parameters are stored as name/value NeonField rows pointing at the
                // message id; a field that is absent gives null for its value.
                var messageFieldsList = await this.Repository.WhereAsync<NeonField>(f => f.NeonRefId == message.Id).ConfigureAwait(false);

                var pluginName = messageFieldsList.FirstOrDefault(mf => mf.Name == "PluginName")?.Value;
                var pluginVersion = messageFieldsList.FirstOrDefault(mf => mf.Name == "PluginVersion")?.Value;
                var pluginTaskName = messageFieldsList.FirstOrDefault(mf => mf.Name == "PluginTaskName")?.Value;
                var executionInterval = messageFieldsList.FirstOrDefault(mf => mf.Name == "ExecutionInterval")?.Value;

                // The plugin must match both name and version, and the task is looked up only when
                // a plugin was found, under that plugin's id.
                var plugin = (await Repository.WhereAsync<Plugin>(p => p.Version == pluginVersion && p.Name == pluginName).ConfigureAwait(false)).FirstOrDefault();
                var pluginTask = plugin == null ? null : (await Repository.WhereAsync<PluginTask>(pt => pt.PluginTaskRefId == plugin.Id && pt.Name == pluginTaskName).ConfigureAwait(false)).FirstOrDefault();

                // A message naming an unknown plugin or task is closed as ErrorCorrected with a
                // resolution time, and a reason line is appended to any existing log after a
                // newline.
                if (plugin == null || pluginTask == null)
                {
                    message.MessageStatus = ServerMessageStatus.ErrorCorrected;
                    message.ProcessedBy = "UpdateSchedulerJob - ProcessMessages";
                    message.MessageLog = message.MessageLog == null
                        ? $"{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; {(plugin == null ? "Plugin not found" : "Plugin Task not found")}."
                        : $"{message.MessageLog}\n{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; {(plugin == null ? "Plugin not found" : "Plugin Task not found")}.";
                    message.ResolvedDateTimeUTC = DateTime.UtcNow;
                }
                else
                {
                    var pluginTaskConfig = (await Repository.WhereAsync<PluginTaskConfiguration>(ptc => ptc.Id == pluginTask.ConfigurationId).ConfigureAwait(false)).FirstOrDefault();
                    // Without a configuration row there is nothing to update: UpdateAsync(null)
                    // gives null, so the message is closed as Error below.
                    if (pluginTaskConfig != null)
                        pluginTaskConfig.ExecutingInterval = Convert.ToDouble(executionInterval);
                    var updateSvcResult = await Repository.UpdateAsync(pluginTaskConfig).ConfigureAwait(false);

                    // A failed update leaves the message in Error status with ResolvedDateTimeUTC
                    // set to DateTime.MinValue, and the log gets a failure line instead of a
                    // success line.
                    message.MessageStatus = (updateSvcResult != null ? ServerMessageStatus.ErrorCorrected : ServerMessageStatus.Error);
                    message.ProcessedBy = "UpdateSchedulerJob - ProcessMessages";
                    message.MessageLog = updateSvcResult != null ?
                        (message.MessageLog == null ? $"{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; Plugin Task config updated." : $"{message.MessageLog}\n{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; Plugin Task config updated.") :
                        (message.MessageLog == null ? $"{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; Plugin Task config update failed." : $"{message.MessageLog}\n{DateTime.UtcNow}: UpdateSchedulerJob :: ProcessMessages; Plugin Task config update failed.");

                    message.ResolvedDateTimeUTC = (updateSvcResult != null ? DateTime.UtcNow : DateTime.MinValue);
                }
            }

            // Each message in the list was changed by one of the branches above, so all are
            // written back concurrently, and the method waits for every update.
            await Task.WhenAll(messagesFromRepo.Select(m => this.Repository.UpdateAsync(m))).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the pending scheduler-update messages in ascending MessagePriority order, or
        /// null rather than an empty list when there are none.
        /// </summary>
        async Task<List<Message>> GetMessagesFromRepo()
        {
            var allMessages = await this.Repository.SelectAsync<Message>().ConfigureAwait(false);

            // The blocker is the flagged message with the lowest priority value, chosen from all
            // messages whatever their template or status.
            var blockingMessage = allMessages.Where(m => m.BlocksLowerPriorityMessagesFromExecuting)
                .OrderBy(m => m.MessagePriority).FirstOrDefault();

            var messages = allMessages.Where(m => m.MessageTemplate == MessageTemplate.UpdatePluginTaskJobScheduler)
                .OrderBy(m => m.MessagePriority).ToList();

            if (messages.Count == 0)
                return null;

            // Only messages at or below the blocker's priority value remain: with a blocker at 2
            // and messages at 1, 2 and 5, the one at 5 is dropped.
            if (blockingMessage != null)
                messages = messages.Where(m => m.MessagePriority <= blockingMessage.MessagePriority).ToList();

            // InProgress counts as pending, so a message still marked in progress is picked up
            // again on the next run.
            messages = messages.Where(m => m.MessageStatus == ServerMessageStatus.Queued
                || m.MessageStatus == ServerMessageStatus.Retry
                || m.MessageStatus == ServerMessageStatus.InProgress).ToList();

            if (messages.Count == 0)
                return null;

            return messages;
        }

        /// <summary>
        /// Reconciles the Quartz triggers in ScheduleTasksGroup with the stored plugin tasks, then
        /// puts a new RulesetResult into the job context under JobResult.
        /// </summary>
        async Task ExecuteUpdateSchedulerJob(IJobExecutionContext context)
        {
            RulesetResult result = new RulesetResult();

            var scheduler = context.Scheduler;
            var pluginTasks = await this.Repository.SelectAsync<PluginTask>().ConfigureAwait(false);

            var triggers = await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals("ScheduleTasksGroup"));
            // A trigger is retired when its name contains no task name and it is not one of the
            // five fixed service triggers. For a task named Backup, BackupTrigger survives;
            // because matching is by substring, a trigger also survives when its name merely
            // contains some other task's name.
            var retiredTasks = triggers.Where(t => !pluginTasks.Any(pt => t.Name.Contains(pt.Name))
                && t.Name != "UpdateMessageSyncIntervalTrigger"
                && t.Name != "UpdateSchedulerTrigger"
                && t.Name != "InstallUpdatePluginJobTrigger"
                && t.Name != "UpdatePluginInformationTrigger"
                && t.Name != "UILauncherJobTrigger").ToList();

            await scheduler.UnscheduleJobs(retiredTasks);

            foreach (var pluginTask in pluginTasks)
            {
                var configuration = (await this.Repository.WhereAsync<PluginTaskConfiguration>(ptc => ptc.Id == pluginTask.ConfigurationId).ConfigureAwait(false)).FirstOrDefault();
                // Tasks without a configuration or interval are skipped, so their existing
                // triggers are neither changed nor removed.
                if (configuration == null || configuration.ExecutingInterval == null)
                    continue;

                var plugin = (await this.Repository.WhereAsync<Plugin>(p => p.Id == pluginTask.PluginTaskRefId).ConfigureAwait(false)).FirstOrDefault();
                // The task's trigger is the one Converter named after it, so a task whose name is
                // part of another task's trigger name still finds only its own.
                var trigger = triggers.SingleOrDefault(t => t.Name == $"{pluginTask.Name}Trigger");
                if (trigger == null)
                {
                    // A missing trigger is created only for an Enabled plugin, through Converter,
                    // using the configured interval and the task's last run time.
                    if (plugin.PluginState == PluginState.Enabled)
                        Converter.SchedulePluginTaskJob(plugin.Name, pluginTask.Name, configuration.ExecutingInterval.GetValueOrDefault(), pluginTask.LastRunTime, Repository, this.Logger, Loader);
                }
                else if (plugin.PluginState == PluginState.Disabled)
                {
                    await scheduler.UnscheduleJob(trigger);
                }
                else
                {
                    // Any plugin state other than Disabled reaches this branch. The cast needs the
                    // stored trigger to be a simple trigger; any other kind throws, which Execute
                    // logs, and the remaining tasks are not visited.
                    var existingTrigger = (ISimpleTrigger)await scheduler.GetTrigger(trigger);
                    var curExecutionInterval = existingTrigger.RepeatInterval.TotalMinutes;
                    var newExecutionInterval = configuration.ExecutingInterval.GetValueOrDefault(0);
                    var currentTime = DateTime.UtcNow;

                    // Intervals are compared in minutes: a trigger repeating every 15 minutes with
                    // a configured 30 is rebuilt, while a configured 0 leaves the trigger as it
                    // is.
                    if (newExecutionInterval > 0 && curExecutionInterval != newExecutionInterval)
                    {

                        var startDate = Converter.GetNextExecutionTime(currentTime, newExecutionInterval);

                        var newInterval = TimeSpan.FromMinutes(newExecutionInterval);
                        // Building from the existing trigger keeps its key and job, so
                        // RescheduleJob replaces it in place. A missed fire runs at once, and the
                        // first fire is the time GetNextExecutionTime returns for now and the new
                        // interval.
                        var newTrigger = existingTrigger.GetTriggerBuilder().WithSimpleSchedule(s =>
                                        s.WithInterval(newInterval)
                                        .RepeatForever().WithMisfireHandlingInstructionFireNow()
                                     ).StartAt(startDate).Build();

                        await scheduler.RescheduleJob(existingTrigger.Key, newTrigger);

                        this.Logger?.Debug(new LogMessage { Message = $"NextExecutionTime(UTC) for {pluginTask.Name}: {startDate}", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                    }
                }
            }

            context.Put("JobResult", result);
        }
    }
}
