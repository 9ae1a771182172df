/*
 * Writes an entity and the child entities it holds through IClientDataRepository, updating each
 * child before its parent so that the parent update comes last. Every method has an async form
 * that awaits UpdateAsync and a blocking twin that calls Update with the same order and null
 * checks, so a change to one form needs the matching change in the other. The Plugin methods chain
 * downward: a plugin walks its tasks, each task passes its configuration on, and the configuration
 * walks its metadata items. A null root makes a method return without any repository call.
 */
using Torritix.D3.Core.Models;
using System;
using System.Threading.Tasks;

namespace Torritix.D3.Repository
{
    public static class EntityUpdateHelper
    {
        /// <summary>
        /// Updates the client configuration, when present, before the application itself; with a
        /// null configuration only the application is updated. Each call is awaited before the next
        /// starts, so the two updates never overlap.
        /// </summary>
        public static async Task UpdateApplicationEntityAsync(IClientDataRepository repository, Application newApplication)
        {
            if (newApplication == null) return;
    
            var clientConfig = newApplication.ClientConfiguration;
            if (clientConfig != null)
            {
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context, as on every await in these methods.
                await repository.UpdateAsync(clientConfig).ConfigureAwait(false);
            }
    
            await repository.UpdateAsync(newApplication).ConfigureAwait(false);
        }
    
        /// <summary>
        /// Updates four child lists in a fixed order (envelope rules, message rules, manifest
        /// items, properties) and then the message. Null lists and null entries are skipped rather
        /// than failing. Example: two envelope rules where the second is null, no message rules, a
        /// null manifest list and one property give three updates: the first rule, the property,
        /// then the message.
        /// </summary>
        public static async Task UpdateMessageEntityAsync(IClientDataRepository repository, Message newMessage)
        {
            if (newMessage == null) return;
    
            var envelopeRuleModel = newMessage.EnvelopeRules;
            if (envelopeRuleModel != null)
            {
                // The indexed loop over Count needs a collection with an indexer; each update is
                // awaited before the next index is read.
                for (int i = 0; i < envelopeRuleModel.Count; ++i)
                {
                    var rule = envelopeRuleModel[i];
                    if (rule != null) await repository.UpdateAsync(rule).ConfigureAwait(false);
                }
            }
    
            var messageRules = newMessage.MessageRules;
            if (messageRules != null)
            {
                for (int i = 0; i < messageRules.Count; ++i)
                {
                    var rule = messageRules[i];
                    if (rule != null) await repository.UpdateAsync(rule).ConfigureAwait(false);
                }
            }
    
            var items = newMessage.ManifestItems;
            if (items != null)
            {
                for (int i = 0; i < items.Count; ++i)
                {
                    var item = items[i];
                    if (item != null) await repository.UpdateAsync(item).ConfigureAwait(false);
                }
            }
    
            var properties = newMessage.Properties;
            if (properties != null)
            {
                for (int i = 0; i < properties.Count; ++i)
                {
                    var prop = properties[i];
                    if (prop != null) await repository.UpdateAsync(prop).ConfigureAwait(false);
                }
            }
    
            // The parent is updated last, after all of its children.
            await repository.UpdateAsync(newMessage).ConfigureAwait(false);
        }
    
        /// <summary>
        /// Updates each non-null entry of Field, then the metadata itself.
        /// </summary>
        public static async Task UpdateMetadataEntityAsync(IClientDataRepository repository, Metadata metadata)
        {
            if (metadata == null) return;
            var fields = metadata.Field;
            if (fields != null)
            {
                for (int i = 0; i < fields.Count; ++i)
                {
                    var field = fields[i];
                    if (field != null) await repository.UpdateAsync(field).ConfigureAwait(false);
                }
            }
            await repository.UpdateAsync(metadata).ConfigureAwait(false);
        }
    
        /// <summary>
        /// Hands each task to UpdatePluginTaskEntityAsync instead of updating it directly, so every
        /// task's configuration and that configuration's metadata are written first. For a plugin
        /// with one task whose configuration holds two metadata items, the order is metadata,
        /// metadata, configuration, task, plugin.
        /// </summary>
        public static async Task UpdatePluginEntityAsync(IClientDataRepository repository, Plugin newPlugin)
        {
            if (newPlugin == null) return;
            var listPluginTask = newPlugin.Tasks;
            if (listPluginTask != null)
            {
                for (int i = 0; i < listPluginTask.Count; ++i)
                {
                    var pluginTask = listPluginTask[i];
                    // There is no null check here: a null task reaches
                    // UpdatePluginTaskEntityAsync, which returns at once, so it is skipped like
                    // the nulls in the other loops.
                    await UpdatePluginTaskEntityAsync(repository, pluginTask).ConfigureAwait(false);
                }
            }
            await repository.UpdateAsync(newPlugin).ConfigureAwait(false);
        }
    
        public static async Task UpdatePluginTaskEntityAsync(IClientDataRepository repository, PluginTask newPluginTask)
        {
            if (newPluginTask == null) return;
            // Configuration may be null; the called method then returns without updating anything,
            // and only the task is written.
            await UpdatePluginTaskConfigurationEntityAsync(repository, newPluginTask.Configuration).ConfigureAwait(false);
            await repository.UpdateAsync(newPluginTask).ConfigureAwait(false);
        }
    
        /// <summary>
        /// Updates the non-null metadata entries, then the configuration.
        /// </summary>
        public static async Task UpdatePluginTaskConfigurationEntityAsync(IClientDataRepository repository, PluginTaskConfiguration pluginTaskConfiguration)
        {
            if (pluginTaskConfiguration == null) return;
            var pluginTaskConfigurationMetadata = pluginTaskConfiguration.PluginTaskConfigurationMetadata;
            if (pluginTaskConfigurationMetadata != null)
            {
                for (int i = 0; i < pluginTaskConfigurationMetadata.Count; ++i)
                {
                    var metadata = pluginTaskConfigurationMetadata[i];
                    if (metadata != null) await repository.UpdateAsync(metadata).ConfigureAwait(false);
                }
            }
            await repository.UpdateAsync(pluginTaskConfiguration).ConfigureAwait(false);
        }
    
        /// <summary>
        /// Blocking counterpart of UpdateApplicationEntityAsync, with the same order but using
        /// Update in place of UpdateAsync.
        /// </summary>
        public static void UpdateApplicationEntity(IClientDataRepository repository, Application newApplication)
        {
            if (newApplication == null) return;
    
            var clientConfig = newApplication.ClientConfiguration;
            if (clientConfig != null)
            {
                repository.Update(clientConfig);
            }
    
            repository.Update(newApplication);
        }
    
        /// <summary>
        /// Blocking counterpart of UpdateMessageEntityAsync; the child list order and the null
        /// skipping match it exactly.
        /// </summary>
        public static void UpdateMessageEntity(IClientDataRepository repository, Message newMessage)
        {
            if (newMessage == null) return;
    
            var envelopeRuleModel = newMessage.EnvelopeRules;
            if (envelopeRuleModel != null)
            {
                for (int i = 0; i < envelopeRuleModel.Count; ++i)
                {
                    var rule = envelopeRuleModel[i];
                    if (rule != null) repository.Update(rule);
                }
            }
    
            var messageRules = newMessage.MessageRules;
            if (messageRules != null)
            {
                for (int i = 0; i < messageRules.Count; ++i)
                {
                    var rule = messageRules[i];
                    if (rule != null) repository.Update(rule);
                }
            }
    
            var items = newMessage.ManifestItems;
            if (items != null)
            {
                for (int i = 0; i < items.Count; ++i)
                {
                    var item = items[i];
                    if (item != null) repository.Update(item);
                }
            }
    
            var properties = newMessage.Properties;
            if (properties != null)
            {
                for (int i = 0; i < properties.Count; ++i)
                {
                    var prop = properties[i];
                    if (prop != null) repository.Update(prop);
                }
            }
    
            repository.Update(newMessage);
        }
    
        public static void UpdateMetadataEntity(IClientDataRepository repository, Metadata metadata)
        {
            if (metadata == null) return;
            var fields = metadata.Field;
            if (fields != null)
            {
                for (int i = 0; i < fields.Count; ++i)
                {
                    var field = fields[i];
                    if (field != null) repository.Update(field);
                }
            }
            repository.Update(metadata);
        }
    
        /// <summary>
        /// Blocking counterpart of UpdatePluginEntityAsync; it recurses through
        /// UpdatePluginTaskEntity, which keeps the metadata, configuration, task, plugin order.
        /// </summary>
        public static void UpdatePluginEntity(IClientDataRepository repository, Plugin newPlugin)
        {
            if (newPlugin == null) return;
            var listPluginTask = newPlugin.Tasks;
            if (listPluginTask != null)
            {
                for (int i = 0; i < listPluginTask.Count; ++i)
                {
                    var pluginTask = listPluginTask[i];
                    // A null task is passed on and ignored by the null check in the called method.
                    UpdatePluginTaskEntity(repository, pluginTask);
                }
            }
            repository.Update(newPlugin);
        }
    
        public static void UpdatePluginTaskEntity(IClientDataRepository repository, PluginTask newPluginTask)
        {
            if (newPluginTask == null) return;
            UpdatePluginTaskConfigurationEntity(repository, newPluginTask.Configuration);
            repository.Update(newPluginTask);
        }
    
        public static void UpdatePluginTaskConfigurationEntity(IClientDataRepository repository, PluginTaskConfiguration pluginTaskConfiguration)
        {
            if (pluginTaskConfiguration == null) return;
            var pluginTaskConfigurationMetadata = pluginTaskConfiguration.PluginTaskConfigurationMetadata;
            if (pluginTaskConfigurationMetadata != null)
            {
                for (int i = 0; i < pluginTaskConfigurationMetadata.Count; ++i)
                {
                    var metadata = pluginTaskConfigurationMetadata[i];
                    if (metadata != null) repository.Update(metadata);
                }
            }
            repository.Update(pluginTaskConfiguration);
        }
    }
}
