/*
 * A Quartz job that loads pending plugin messages from the client repository and applies each one
 * to the matching stored plugin: its display name, description, can-be-disabled flag and enabled
 * state. Execute resolves the logger, repository and loader from DependencyInjector on each run
 * and stores them in properties. The two helper methods read those properties, so they must be set
 * before either helper is called. GetMessagesFromRepo chooses the messages in priority order, and
 * UpdatePluginInformation applies them in that order and writes each message's status back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.PluginManager;
using Quartz;

namespace Torritix.D3.Scheduler.QuartzNet
{
    public partial class UpdatePluginInformationJob : IJob
    {
        #region Properties

        /// <summary>
        /// Filled at the start of every Execute and read by both helpers. Logging goes through ?.
        /// and tolerates a null logger, while Repository and Loader are dereferenced directly.
        /// </summary>
        private IWin32Logging Logger { get; set; }
        private IClientDataRepository Repository { get; set; }
        private ILoader Loader { get; set; }

        #endregion

        #region IJob

        /// <summary>
        /// Every exception, whether from resolving dependencies, loading messages or applying them,
        /// is caught here. It is logged as one error with code PGNUPD-430 and a new GUID as ErrId.
        /// The returned task therefore completes normally, and messages not yet reached stay
        /// unchanged for a later run.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger = DependencyInjector.GetDependency<IWin32Logging>();
                Repository = DependencyInjector.GetDependency<IClientDataRepository>();
                Loader = DependencyInjector.GetDependency<ILoader>();

                Logger?.Debug(new LogMessage {Message = "Execute UpdatePluginInformationJob", MethodBase = MethodBase.GetCurrentMethod()});

                // GetMessagesFromRepo returns null rather than an empty list when nothing
                // qualifies, and UpdatePluginInformation handles both cases the same way.
                var messages = await GetMessagesFromRepo();
                await UpdatePluginInformation(messages);
            }
            catch (Exception exception)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.PluginUpdateError,
                    ErrCode = "PGNUPD-430",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = exception.GetInnerExceptionMessages().ToList(),
                    Message = "Error updating plugin information",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        #endregion

        #region Methods

        private async Task UpdatePluginInformation(List<Message> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                Logger?.Debug(new LogMessage { Message = "There are no valid messages", MethodBase = MethodBase.GetCurrentMethod() });
                return;
            }

            Logger?.Debug(new LogMessage{Message = $"{messages.Count} valid messages", MethodBase = MethodBase.GetCurrentMethod()});

            // Messages are processed strictly one after another in priority order. Each message's
            // repository writes finish before the next message is read.
            for (var i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                // NeonField rows belong to a message through NeonRefId. Only the first row with a
                // given attribute name is used, and a missing row gives a null value.
                var pluginNameString = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == MessageSync.PluginNameAttributeKey).ConfigureAwait(false))?.FirstOrDefault()?.Value;
                var pluginVersionString = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == MessageSync.PluginVersionAttributeKey).ConfigureAwait(false)).FirstOrDefault()?.Value;

                // Name and version are both compared ignoring case, so a message naming "Foo"
                // "1.0" matches a stored plugin "foo" "1.0". A null name or version matches
                // nothing, because string.Equals with a null argument returns false, and the
                // message then ends as FailFast.
                var plugin = (await Repository.WhereAsync<Plugin>(p => p.Name.Equals(pluginNameString, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(pluginVersionString, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false))?.FirstOrDefault();

                if (plugin == null)
                {
                    Logger?.Debug(new LogMessage {Message = $"Plugin {pluginNameString} {pluginVersionString} does not exist, skip this message", MethodBase = MethodBase.GetCurrentMethod()});
                    // FailFast is outside the statuses GetMessagesFromRepo accepts, so a message
                    // for an unknown plugin is saved once and not picked up again.
                    message.MessageStatus = ServerMessageStatus.FailFast;

                    await EntityUpdateHelper.UpdateMessageEntityAsync(Repository, message).ConfigureAwait(false);
                    continue;
                }

                var displayNameString = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == MessageSync.PluginDisplayNameAttributeKey).ConfigureAwait(false))?.FirstOrDefault()?.Value;
                // A missing or empty display name or description leaves the stored value as it is.
                if (!string.IsNullOrEmpty(displayNameString))
                {
                    Logger?.Debug(new LogMessage {Message = $"Update DisplayName of {plugin.Name}. Old DisplayName :{plugin.DisplayName}, New DisplayName : {displayNameString}", MethodBase = MethodBase.GetCurrentMethod()});
                    plugin.DisplayName = displayNameString;
                }
                var description = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == "PluginDescription").ConfigureAwait(false))?.FirstOrDefault()?.Value;
                if (!string.IsNullOrEmpty(description))
                {
                    Logger?.Debug(new LogMessage {Message = $"Update Description of {plugin.Name}. Old Description :{plugin.Description}, New Description : {description}", MethodBase = MethodBase.GetCurrentMethod()});
                    plugin.Description = description;
                }
                // The plugin is saved at most once for display name and description together, and
                // only when at least one of them was applied.
                if (!string.IsNullOrEmpty(displayNameString) || !string.IsNullOrEmpty(description))
                {
                        await EntityUpdateHelper.UpdatePluginEntityAsync(Repository, plugin).ConfigureAwait(false);
                }

                // The flag is written only when the field exists and its boolean value differs
                // from the stored one. If the name or description was also changed, this causes a
                // second save of the same plugin entity.
                var canBeDisabledField = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == MessageSync.PluginCanBeDisabledAttributeKey).ConfigureAwait(false))?.FirstOrDefault();
                if (canBeDisabledField != null)
                {
                    var canBeDisabled = canBeDisabledField.GetValue<bool>();
                    if (canBeDisabled != plugin.CanBeDisabled)
                    {
                        Logger?.Debug(new LogMessage()
                        {
                            Message = $"Update canBeDisabled value of {plugin.Name}. Old value :{plugin.CanBeDisabled}, New value : {canBeDisabled}",
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        plugin.CanBeDisabled = canBeDisabled;
                        await EntityUpdateHelper.UpdatePluginEntityAsync(Repository, plugin).ConfigureAwait(false);
                    }
                }
                // When there is no enable field, the plugin state is left alone. When the field is
                // true, the plugin is enabled unless it is already Enabled. When it is false, the
                // plugin is disabled unless it is already Disabled. The loader is given only the
                // plugin name, not the version.
                var enableField = (await Repository.WhereAsync<NeonField>(nf => nf.NeonRefId == message.Id && nf.Name == MessageSync.PluginEnableAttributeKey).ConfigureAwait(false))?.FirstOrDefault();

                if (enableField != null)
                {
                    if (enableField.GetValue<bool>())
                    {
                        if (plugin.PluginState == PluginState.Enabled)
                        {
                            Logger?.Debug(new LogMessage {Message = $"Plugin {pluginNameString} {pluginVersionString} is already active, this message does not need further processing", MethodBase = MethodBase.GetCurrentMethod()});
                        }
                        else
                        {
                            Logger?.Debug(new LogMessage {Message = $"Enable {pluginNameString} {pluginVersionString}", MethodBase = MethodBase.GetCurrentMethod()});
                            Loader.EnablePlugin(plugin.Name);
                        }
                    }
                    else
                    {
                        if (!enableField.GetValue<bool>())
                        {
                            if (plugin.PluginState == PluginState.Disabled)
                            {
                                Logger?.Debug(new LogMessage {Message = $"Plugin {pluginNameString} {pluginVersionString} is already disabled, this message does not need further processing", MethodBase = MethodBase.GetCurrentMethod()});
                            }
                            else
                            {
                                Logger?.Debug(new LogMessage {Message = $"Disable {pluginNameString} {pluginVersionString}", MethodBase = MethodBase.GetCurrentMethod()});
                                Loader.DisablePlugin(plugin.Name);
                            }
                        }
                    }
                }
                
                // The status is written only after all plugin updates for this message. If
                // anything throws earlier, the message keeps its old status. The catch in Execute
                // then ends the whole loop, so the remaining messages wait for the next run. A
                // message applied in full is closed as ErrorCorrected, as UpdateSchedulerJob
                // closes the messages it applies.
                message.MessageStatus = ServerMessageStatus.ErrorCorrected;
                await EntityUpdateHelper.UpdateMessageEntityAsync(Repository, message).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Every Message is loaded, and two sets are taken from it. The blocking message is chosen
        /// from all templates: it is the one with the lowest MessagePriority value among those with
        /// BlocksLowerPriorityMessagesFromExecuting set. The candidates are the plugin-template
        /// messages, sorted by MessagePriority.
        /// </summary>
        private async Task<List<Message>> GetMessagesFromRepo()
        {
            var messages = await Repository.SelectAsync<Message>().ConfigureAwait(false);
            var blockingMessage = messages.Where(m => m.BlocksLowerPriorityMessagesFromExecuting)
                .OrderBy(m => m.MessagePriority).FirstOrDefault();
            var pluginMessages = messages.Where(m => m.MessageTemplate == MessageTemplate.Plugin)
                .OrderBy(m => m.MessagePriority).ToList();

            // Returning early here means no plugin messages exist at all, whatever their status.
            if (pluginMessages.Count == 0)
            {
                return null;
            }
            // Plugin messages whose priority value is above the blocker's are held back. For
            // example, a blocker at 3 keeps plugin messages at 1, 2 and 3 and drops one at 5. A
            // plugin message that is itself the blocker stays, because the comparison uses <=.
            if (blockingMessage != null)
            {
                pluginMessages = pluginMessages.Where(m => m.MessagePriority <= blockingMessage.MessagePriority).ToList();
            }
            // Only New, Future and ExecutionError are retried. This excludes FailFast and
            // ErrorCorrected, so a message that was finished or skipped is not applied twice.
            pluginMessages = pluginMessages.Where(m => m.MessageStatus == ServerMessageStatus.New
                                                       || m.MessageStatus == ServerMessageStatus.Future
                                                       || m.MessageStatus == ServerMessageStatus.ExecutionError).ToList();
            // A second null return, for the case where messages exist but every one of them was
            // held back or already handled.
            if (pluginMessages.Count == 0)
            {
                return null;
            }
            return pluginMessages;
        }
        #endregion
    }
}
