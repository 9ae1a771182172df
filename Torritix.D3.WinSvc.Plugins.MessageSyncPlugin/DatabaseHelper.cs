/*
 * Reads and updates the message sync plugin's state in the client repository, and builds the parts
 * of an outgoing sync request. Sync checkpoints are kept as NeonField rows: the last successful
 * send time, the last sent error id, and the highest error id in the pending request. Those rows
 * are tied to the ConfigurationId of the PluginTask named after the sync task, and each getter and
 * setter looks that task up again. The request builders either take the window
 * [lastSuccessfulSyncDate, currentSyncStartDateTime) or read the stored error id, and cap how much
 * goes into one request. GetChangedErrors writes the highest error id it covered through
 * SetMaxErrorIdInRequest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Torritix.D3.ClientServerCommunication.Models;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Newtonsoft.Json;
using System.Reflection;
using DataType = Torritix.D3.Core.DataType;

namespace Torritix.D3.WinSvc.Plugins.MessageSyncPlugin
{
    public static class DatabaseHelper
    {
        #region Private Fields

        private static readonly IWin32Logging _logger = new Win32Logging();

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Takes the Application with the highest Id as current and loads the ClientConfiguration
        /// it points to. Returns null, after a debug log, when there are no applications, and also
        /// returns null when no configuration matches. ClientVersion comes from the application;
        /// every other field comes from the configuration.
        /// </summary>
        public static async Task<Configuration> GetCurrentConfiguration(IClientDataRepository repository)
        {
            var allApplications = await repository.SelectAsync<Application>().ConfigureAwait(false);

            if (!allApplications.Any())
            {
                _logger.Debug(new LogMessage { Message = "Application table doesn't have any entries", MethodBase = MethodBase.GetCurrentMethod() });
                return null;
            }

            // Sorting by Id and taking the last row picks the highest Id: rows with Ids 1, 3 and 2
            // yield the one with Id 3.
            var currApp = allApplications.OrderBy(x => x.Id).Last();

            var currentConfig = (await repository
                .WhereAsync<ClientConfiguration>(cc => cc.Id == currApp.ClientConfigurationId)
                .ConfigureAwait(false)).FirstOrDefault();

            if (currentConfig == null)
            {
                return null;
            }

            Configuration configDto = new Configuration
            {
                FirstRunDate = currentConfig.FirstRunDate,
                IsDeviceRegistered = currentConfig.IsDeviceRegistered,
                DeviceRegistrationDate = currentConfig.DeviceRegistrationDate,
                SharedSecret = currentConfig.SharedSecret,
                DeviceIdentifier = currentConfig.DeviceIdentifier,
                ClientVersion = currApp.Version,
                DataCenterId = currentConfig.DataCenterId
            };

            return configDto;
        }

        public static async Task<DateTime> GetLastSuccessfulSyncDate(IClientDataRepository repository)
        {
            var allPluginTasks = await repository.SelectAsync<Torritix.D3.Core.Models.PluginTask>().ConfigureAwait(false);

            // First() throws InvalidOperationException when no task with this name exists, so the
            // sync task row must already be present.
            var currentPluginTask = allPluginTasks.Where(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase)).First();

            var id = currentPluginTask.ConfigurationId;

            var allNeonFields = await repository.SelectAsync<NeonField>().ConfigureAwait(false);

            // Loads every NeonField and filters in memory. The stored text is turned into a
            // DateTime by GetValue, and First() again requires the field to exist.
            var lastSuccessfulSyncDate = allNeonFields.Where(m => m.PluginTaskConfigurationId == id && m.Name.Equals("LastSuccessfulSentDateTime", StringComparison.OrdinalIgnoreCase)).First().GetValue<DateTime>();

            // ToUniversalTime leaves a Utc-kind value as it is, and converts both Local and
            // Unspecified values from local time.
            return lastSuccessfulSyncDate.ToUniversalTime();
        }

        public static async Task SetLastSuccessfulSyncDate(IClientDataRepository repository, DateTime currentSyncStartDateTime)
        {
            var pluginTask = (await repository
                .WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            var id = pluginTask.ConfigurationId;

            var neonField = (await repository
                .WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == id && nf.Name.Equals("LastSuccessfulSentDateTime", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault(); 

            // The 'Z' here is literal text, because no conversion happens: a time of
            // 14:05:09.1234567 is stored as "14:05:09.1234567Z" whatever its Kind. Seven fraction
            // digits keep full tick precision, and the invariant culture fixes the separators.
            neonField.Value = currentSyncStartDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

            await repository.UpdateAsync(neonField).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the id of the last error that was sent successfully. GetChangedErrors uses it as
        /// the exclusive lower bound for new errors.
        /// </summary>
        public static async Task<int> GetLastSuccessfulSyncErrorId(IClientDataRepository repository)
        {
            var pluginTask = (await repository
                .WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            var id = pluginTask.ConfigurationId;

            var neonField = (await repository
                .WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == id && nf.Name.Equals("LastSuccessfulSentErrorId", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            // The value is read as a double and cast, which truncates toward zero: stored "42"
            // becomes 42.0, then 42.
            return (int)neonField.GetValue<double>();
        }

        public static async Task SetLastSuccessfulSyncErrorId(IClientDataRepository repository, int newSuccessfulSyncMaxErrorId)
        {
            var pluginTask = (await repository
                .WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            var id = pluginTask.ConfigurationId;

            var neonField = (await repository
                .WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == id && nf.Name.Equals("LastSuccessfulSentErrorId", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            // Stored as the integer's text, which the getter reads back through GetValue<double>.
            neonField.Value = newSuccessfulSyncMaxErrorId.ToString();

            await repository.UpdateAsync(neonField).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the highest error id written by GetChangedErrors for the request being built.
        /// </summary>
        public static async Task<int> GetMaxErrorIdInRequest(IClientDataRepository repository)
        {
            var pluginTask = (await repository
                .WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            var id = pluginTask.ConfigurationId;

            var neonField = (await repository
                .WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == id && nf.Name.Equals("MaxErrorIdInRequest", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            return (int)neonField.GetValue<double>();
        }

        public static async Task SetMaxErrorIdInRequest(IClientDataRepository repository, int maxErrorIdInRequest)
        {
            var pluginTask = (await repository
                .WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals("Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            var id = pluginTask.ConfigurationId;

            var neonField = (await repository
                .WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == id && nf.Name.Equals("MaxErrorIdInRequest", StringComparison.InvariantCultureIgnoreCase))
                .ConfigureAwait(false)).FirstOrDefault();

            neonField.Value = maxErrorIdInRequest.ToString();

            await repository.UpdateAsync(neonField).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one MetadataModel per Metadata row whose Id is within the per-request cap. Each
        /// model pairs the row's scope with its first linked NeonField and flags whether the row's
        /// ValueHasChanged is set. With no matching rows, MetadataChanges stays null.
        /// </summary>
        public static async Task<ClientMessageChangedMetadata> GetMetadata(IClientDataRepository repository, DateTime lastSuccessfulSyncDate, DateTime currentSyncStartDateTime)
        {
            var metadataDto = new ClientMessageChangedMetadata();

            // The cap is applied to Id values, not to a row count. With a cap of N, only Ids 1..N
            // qualify, so gaps in the Ids mean fewer than N rows come back.
            var metadata = await repository.WhereAsync<Metadata>(md => md.Id <= Constants.MessageSync.MaxMetadataCountPerRequest).ConfigureAwait(false);
            if (metadata == null || !metadata.Any())
            {
                return metadataDto;
            }

            var changedMetadata = metadata.Where(md => md.ValueHasChanged).ToList();

            metadataDto.MetadataChanges = new List<MetadataModel>();

            var allNeonFields = await repository.SelectAsync<NeonField>().ConfigureAwait(false);
            foreach (var item in metadata)
            {
                // Every metadata row needs at least one NeonField whose MetadataRefId matches it;
                // otherwise the [0] below throws ArgumentOutOfRangeException.
                var nf = allNeonFields.Where(neon => neon.MetadataRefId == item.Id).ToList();
                MetadataModel metaModel = new MetadataModel
                {
                    Field = nf.ToList()[0],
                    Scope = item.Scope
                };

                if (changedMetadata.Contains(item))
                {
                    metaModel.ValueHasChanged = true;
                }
                else
                {
                    metaModel.ValueHasChanged = false;
                }

                metadataDto.MetadataChanges.Add(metaModel);

            }
            return metadataDto;
        }

        /// <summary>
        /// Describes up to MaxPluginsCountPerRequest plugins, in the order the repository returns
        /// them. Each description includes the plugin's parsed message templates and a flag telling
        /// whether its create, update or delete stamp falls in the sync window. With no plugins,
        /// InstalledPlugIns stays null.
        /// </summary>
        public static async Task<ClientMessageChangedPlugins> GetPlugins(IClientDataRepository repository, DateTime lastSuccessfulSyncDate, DateTime currentSyncStartDateTime)
        {
            var pluginsDto = new ClientMessageChangedPlugins();

            var plugins = await repository.SelectAsync<Torritix.D3.Core.Models.Plugin>().ConfigureAwait(false);
            if (plugins == null || !plugins.Any())
            {
                return pluginsDto;
            }

            var pluginsList = plugins.ToList();

            pluginsDto.InstalledPlugIns = new List<PluginModel>();

            // This is the smaller of the plugin count and the cap: 7 plugins with a cap of 5 gives
            // 5, and 3 plugins gives 3.
            var noOfPlugins = pluginsList.Count <= Constants.MessageSync.MaxPluginsCountPerRequest ? pluginsList.Count : Constants.MessageSync.MaxPluginsCountPerRequest;
            
            for (int i=0; i< noOfPlugins; i++)
            {
                var item = pluginsList[i];
                var pluginModel = new PluginModel
                {
                    PluginName = item.Name,
                    PluginVersion = item.Version,
                    MajorVersion = item.MajorVersion,
                    MinorVersion = item.MinorVersion,
                    PrivateVersion = item.PrivateVersion,
                    BuildVersion = item.BuildVersion,
                    MessageTemplates = new List<MessageTemplate>(),
                    PluginState = item.PluginState
                };

                //To convert string to an array of string
                var templateArray = Regex.Split(item.SupportedTemplates, ",");

                //To convert an array of string to List<MessageTemplate> and add it to pluginModel
                foreach (var supportedTemplate in templateArray)
                {
                    // Names are matched to MessageTemplate ignoring case, and entries that do not
                    // parse are left out instead of failing the plugin.
                    if (Enum.TryParse(supportedTemplate, true, out MessageTemplate t))
                    {
                        pluginModel.MessageTemplates.Add(t);
                    }
                }

                //Marks records created, updated or deleted since the last successful sync as changed; all others as unchanged.
                if ((item.CreateDate >= lastSuccessfulSyncDate.ToLocalTime() && item.CreateDate < currentSyncStartDateTime.ToLocalTime()) ||
                    (item.UpdateDate >= lastSuccessfulSyncDate.ToLocalTime() && item.UpdateDate < currentSyncStartDateTime.ToLocalTime()) ||
                    (item.DeleteDate >= lastSuccessfulSyncDate.ToLocalTime() && item.DeleteDate < currentSyncStartDateTime.ToLocalTime()))
                {
                    // Reached when any of the three stamps lies in the half-open window. Both
                    // bounds are turned into local time before comparing. The start is inclusive
                    // and the end exclusive, so a record stamped exactly at
                    // currentSyncStartDateTime is left for the next window.
                    pluginModel.ValueHasChanged = true;
                }
                else
                {
                    pluginModel.ValueHasChanged = false;
                }

                pluginsDto.InstalledPlugIns.Add(pluginModel);
            }

            return pluginsDto;
        }

        /// <summary>
        /// Selects messages whose create, update or delete stamp lies in the sync window, and
        /// reports the id and status of at most MaximumMessageCountPerRequest of them. Messages
        /// past the cap have their UpdateDate moved forward and are saved, which takes them out of
        /// this window.
        /// </summary>
        public static async Task<ClientMessageChangedMessages> GetChangedMessages(IClientDataRepository repository, DateTime lastSuccessfulSyncDate, DateTime currentSyncStartDateTime)
        {
            var changedMessagesDto = new ClientMessageChangedMessages();
            
            
            var allMessages = await repository.SelectAsync<Message>().ConfigureAwait(false);
            // With no messages at all, ServerMessageStatuses stays null. When messages exist but
            // none changed, it is an empty list instead.
            if (!allMessages.Any())
            {
                return changedMessagesDto;
            }

            //Retrieves messages that are new or modified or deleted based on lastSuccessfulSyncDate and currentSyncStartDateTime
            var changedMessages = allMessages.Where(m =>
            (m.CreateDate >= lastSuccessfulSyncDate.ToLocalTime() && m.CreateDate < currentSyncStartDateTime.ToLocalTime()) ||
            (m.UpdateDate >= lastSuccessfulSyncDate.ToLocalTime() && m.UpdateDate < currentSyncStartDateTime.ToLocalTime()) ||
            (m.DeleteDate >= lastSuccessfulSyncDate.ToLocalTime() && m.DeleteDate < currentSyncStartDateTime.ToLocalTime())).ToList();

            
            var messageList = changedMessages.ToList();
            changedMessagesDto.ServerMessageStatuses = new List<MessageModel>();

            //If the no. of messages exceed 50, Update the UpdatedDate of message for next request
            if (messageList.Count >= Constants.MessageSync.MaximumMessageCountPerRequest)
            {
                for (int i = 0; i < Constants.MessageSync.MaximumMessageCountPerRequest; i++)
                {
                    var item = changedMessages[i];
                    var msgModel = new MessageModel
                    {
                        MessageId = item.MessageId,
                        Status = item.MessageStatus
                    };

                    changedMessagesDto.ServerMessageStatuses.Add(msgModel);
                }
                // Overflow handling: with a cap of 50 and 70 changed messages, indices 0..49 go
                // into the request. Indices 50..69 get UpdateDate set to one minute after this
                // run's window end and are saved through EntityUpdateHelper, so this window no
                // longer holds them and a later one can.
                for (int i = Constants.MessageSync.MaximumMessageCountPerRequest; i < messageList.Count; i++)
                {
                    var item = changedMessages[i];
                    item.UpdateDate = currentSyncStartDateTime.AddMinutes(1);
                    await EntityUpdateHelper.UpdateMessageEntityAsync(repository, item).ConfigureAwait(false);
                }
            }
            else
            {
                for (int i = 0; i < messageList.Count; i++)
                {
                    var item = changedMessages[i];
                    var msgModel = new MessageModel
                    {
                        MessageId = item.MessageId,
                        Status = item.MessageStatus
                    };

                    changedMessagesDto.ServerMessageStatuses.Add(msgModel);
                }
            }

            return changedMessagesDto;  
        }

        /// <summary>
        /// Collects errors with Ids above the last successfully sent id, in ascending Id order,
        /// into a request limited by size. An error larger than MaxErrorSize is skipped. Packing
        /// stops at the first error that would push the JSON of the packed list past
        /// MaxErrorsSizePerRequest. The highest id considered covered is stored through
        /// SetMaxErrorIdInRequest. Each error is sent as its rendered message directly followed by
        /// its properties.
        /// </summary>
        public static async Task<ClientMessageChangedErrors> GetChangedErrors(IClientDataRepository repository)
        {
            var changedErrorsDto = new ClientMessageChangedErrors();

            //Get lastSuccessfulSyncErrorId
            var lastSuccessfulSyncErrorId = await GetLastSuccessfulSyncErrorId(repository).ConfigureAwait(false);
            _logger.Debug(new LogMessage { Message = $"lastSuccessfulSyncErrorId: {lastSuccessfulSyncErrorId}", MethodBase = MethodBase.GetCurrentMethod() });

            var errors = await repository.WhereAsync<Error>(e => e.Id > lastSuccessfulSyncErrorId).ConfigureAwait(false);
            var changedErrors = errors.OrderBy(e => e.Id).ToList();

            _logger.Debug(new LogMessage { Message = $"There are {changedErrors?.Count ?? 0} new errors", MethodBase = MethodBase.GetCurrentMethod() });

            int maxErrorIdInRequest = -1;

            // With no new errors, the method returns before any size checks. ErrorChanges stays
            // null, and the stored MaxErrorIdInRequest is not touched.
            if (!errors.Any())
            {
                return changedErrorsDto;
            }

            var changedErrorList = new List<Error>() { };
            for (var i=0; i< changedErrors.Count; i++)
            {
                try
                {
                    //Convert Error model to Json, get its byte count and convert existing error list json to bytes
                    var error = changedErrors[i];
                    var errorJson = JsonConvert.SerializeObject(error);
                    // Sizes are measured in UTF-16 bytes, about two per character: a
                    // 1,000-character JSON string counts as 2,000 bytes.
                    var errorByteCount = System.Text.Encoding.Unicode.GetByteCount(errorJson);
                    // The whole packed list is serialized again on each pass, so its size includes
                    // the JSON brackets and commas.
                    var errorListJson = JsonConvert.SerializeObject(changedErrorList);
                    var errorListBytes = System.Text.Encoding.Unicode.GetByteCount(errorListJson);
                    
                    //Ignore error if size exceeds 50 KB
                    if (errorByteCount > Constants.MessageSync.MaxErrorSize)
                    {
                        // Skipped errors still end up at or below the recorded maximum id, because
                        // that id always comes from a later position in the sorted list. They are
                        // therefore not picked up again.
                        _logger.Debug(new LogMessage { Message = $"ErrorId: {error.Id} Size: {errorByteCount / 1024}KB exceeds MaxErrorSize: {Constants.MessageSync.MaxErrorSize / 1024}KB", MethodBase = MethodBase.GetCurrentMethod() });
                        _logger.Debug(new LogMessage { Message = $"Ignore ErrorId: {error.Id} as it exceeds MaxErrorSize({Constants.MessageSync.MaxErrorSize / 1024}KB)", MethodBase = MethodBase.GetCurrentMethod() });
                        continue;
                    }
                    //If the total byte count of new error and existing error list exceeds 100 KB, then exit the loop to pick maximum no of errors possible in a request.
                    if (errorListBytes + errorByteCount > Constants.MessageSync.MaxErrorsSizePerRequest)
                    {
                        // Only errors before this one count as covered. With Ids 5, 6 and 7 and
                        // the budget exceeded at 7, the maximum becomes 6, and 7 starts the next
                        // request.
                        maxErrorIdInRequest = changedErrors[i - 1].Id;
                        break;
                    }

                    changedErrorList.Add(error);
                }
                catch (Exception ex) when (ex is System.Text.EncoderFallbackException)
                {
                    // An error whose text cannot be encoded is dropped the same way as an
                    // oversized one.
                    continue;
                }
            }

            // Still -1 means the loop ran to the end without hitting the budget, so every fetched
            // error through the last Id counts as covered.
            if (maxErrorIdInRequest == -1)
            {
                maxErrorIdInRequest = changedErrors[changedErrors.Count - 1].Id;
            }
            _logger.Debug(new LogMessage { Message = $"MaxErrorId in Request: {maxErrorIdInRequest}", MethodBase = MethodBase.GetCurrentMethod() });
            changedErrorsDto.ErrorChanges = new List<string>();
            
            foreach (var e in changedErrorList)
            {
                changedErrorsDto.ErrorChanges.Add(e.RenderedMessage + e.Properties);
            }
            
            //Update maxErrorIdInRequest for current request
            await SetMaxErrorIdInRequest(repository, maxErrorIdInRequest).ConfigureAwait(false);

            return changedErrorsDto;
        }

        /// <summary>
        /// Inserts each incoming message unless its status is Cancelled. The result starts as Pass
        /// and becomes Success once the loop finishes, including for an empty list. An exception
        /// from InsertAsync propagates before the outcome changes.
        /// </summary>
        public static async Task<RulesetResult> UpdateRepositoryWithNewServerMessages(IClientDataRepository repository, List<Message> messages)
        {
            var result = new RulesetResult(Outcome.Pass);

            foreach (var message in messages)
            {
                if (message.MessageStatus != ServerMessageStatus.Cancelled)
                {
                    await repository.InsertAsync(message).ConfigureAwait(false);
                }
            }

            result.Outcome = Outcome.Success;

            return result;
        }

        /// <summary>
        /// Returns, for each Metadata row, the first NeonField whose MetadataRefId matches it. Rows
        /// with no such field are left out, and a null metadata result gives an empty list.
        /// </summary>
        public static async Task<List<NeonField>> GetExistingMetadata(IClientDataRepository repository)
        {
            List<NeonField> newList = new List<NeonField>();

            var metadata = await repository.SelectAsync<Metadata>().ConfigureAwait(false);
            if(metadata == null)
            {
                return newList;
            }

            var neonFields = await repository.SelectAsync<NeonField>().ConfigureAwait(false);
            foreach (var meta in metadata)
            {
                var nf = neonFields.Where(neon => neon.MetadataRefId == meta.Id).FirstOrDefault();
                if (nf != null)
                {
                    newList.Add(nf);
                }
            }
            return newList;
        }

        /// <summary>
        /// Builds two unsaved NeonFields from the plugin, PluginName and then PluginVersion, both
        /// as string values. Nothing is written to the repository, and no awaits occur.
        /// </summary>
        public static async Task<List<NeonField>> PluginDataToNeonField(Torritix.D3.Core.Models.Plugin plugin)
        {
            List<NeonField> dtoList = new List<NeonField>();
            var pluginName = new NeonField
            {
                Name = "PluginName",
                Value = plugin.Name,
                DataType = DataType.String
            };
            if (pluginName != null)
            {
                dtoList.Add(pluginName);
            }

            var pluginVersion = new NeonField
            {
                Name = "PluginVersion",
                Value = plugin.Version,
                DataType = DataType.String
            };
            if (pluginVersion != null)
            {
                dtoList.Add(pluginVersion);
            }
            return dtoList;
        }
        #endregion Public Methods
    }
}
