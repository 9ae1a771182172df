/*
 * Runs one message-sync cycle for this client. Initialize first seeds sync bookkeeping fields on
 * the task's stored configuration. CreateMessageSyncRequest then builds a signed
 * MessageSyncRequest holding metadata, plugin, message-status and error changes, which is sent
 * through ServerApi, and ProcessServerResponse filters and stores the messages the server returns.
 * SyncMessages calls these steps in that order, and the Request property is the state they share.
 * ExecuteTask wraps the whole cycle, logging any failure and reporting it as a MessageSyncFailed
 * Platinum event. Each received message gets a status from RunRulesEngine, and may be re-evaluated
 * per installed plugin by RunPluginRulesEngine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using AutoMapper;
using Torritix.D3.ClientServerCommunication;
using Torritix.D3.ClientServerCommunication.Models;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Platinum;
using Torritix.D3.Repository;
using System.Linq;
using System.Configuration;
using System.Globalization;
using Torritix.D3.Core.Extensions;
using Torritix.D3.RulesEngine;
using Torritix.D3.WinSvc.Plugins;
using OperatorEnum = Torritix.D3.Core.OperatorEnum;

namespace Torritix.D3.WinSvc.Plugins.MessageSyncPlugin
{
    /// <summary>
    /// Represents MessageSyncPlugin Task class
    /// </summary>
    public sealed class MessageSyncPluginTask : PluginTask
    {
        /// <summary>
        /// MessageSync request
        /// </summary>
        public MessageSyncRequest Request { get; set; }

        /// <summary>
        /// Platinum instance
        /// </summary>
        private Platinum.Platinum Platinum { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="logger"></param>
        [ImportingConstructor]
        public MessageSyncPluginTask(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            // These are the defaults used when no stored configuration overrides them: no message
            // template, a run interval of one day in minutes (1440), and no minimum sync interval.
            DefaultConfiguration.MessageTemplate = MessageTemplate.NonDefined;
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(1).TotalMinutes;
            DefaultConfiguration.MinimumMessageSyncInterval = null;

            // Mapping profiles must be registered before ProcessServerResponse calls Mapper.Map on
            // server messages and envelope rules.
            AutoMapperBootStrapper.Initialize();
        }

        /// <summary>
        /// Execute Task method
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Ruleset result</returns>
        protected override async Task<RulesetResult> ExecuteTask(PluginContext context)
        {
            // A new Platinum client is built on each execution from the current Repository and
            // Logger, so the failure event below uses the same data source as the sync.
            Platinum = new Platinum.Platinum(Repository, Logger);
            // If SyncMessages throws, this default result is what gets returned, so a failed sync
            // yields a value instead of propagating the exception.
            var result = new RulesetResult();

            var shouldSendPlatinumEvent = false;
            Exception exceptionForPlatinumEvent = null;

            try
            {
                Logger?.Debug(new LogMessage { Message = "MessageSync start", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                result = await SyncMessages(context);
                Logger?.Debug(new LogMessage { Message = "MessageSync end", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            }
            catch (Exception e)
            {
                // The failure is only recorded here. The event is sent from a separate try block,
                // so an error while reporting cannot replace the original exception or escape the
                // method.
                shouldSendPlatinumEvent = true;
                exceptionForPlatinumEvent = e;
                Logger?.Error(new LogMessage { Message = "MessageSync failed", ExceptionList = e?.GetInnerExceptionMessages()?.ToList(), MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            }

            try
            {
                if (shouldSendPlatinumEvent)
                {
                    var evenTrackingCode = Guid.NewGuid().ToString();
                    // The client id is the DeviceIdentifier of the ClientConfiguration row with
                    // the highest Id. With no rows, Last throws, and the catch below logs that as
                    // a failure to send the Platinum event.
                    var clientId = (await Repository.SelectAsync<ClientConfiguration>().ConfigureAwait(false))
                        .OrderBy(x => x.Id)
                        .Last()
                        .DeviceIdentifier;

                    // Every value here may be null: the exception fields use null-conditional
                    // access and clientId is converted with ?.ToString(). For example, an
                    // exception with no inner exception sends a null InnerExceptionMessage entry.
                    List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();
                    data.Add(new KeyValuePair<string, string>("Message", exceptionForPlatinumEvent?.Message));
                    data.Add(new KeyValuePair<string, string>("ClientId", clientId?.ToString()));
                    data.Add(new KeyValuePair<string, string>("Source", exceptionForPlatinumEvent?.Source));
                    data.Add(new KeyValuePair<string, string>("StackTrace", exceptionForPlatinumEvent?.StackTrace));
                    data.Add(new KeyValuePair<string, string>("InnerExceptionMessage", exceptionForPlatinumEvent?.InnerException?.Message));
                    data.Add(new KeyValuePair<string, string>("EventTrackingCode", evenTrackingCode));

                    Logger?.Debug(new LogMessage { Message = "Log MessageSyncFailed Platinum event", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                    Platinum.LogEvent("MessageSyncFailed", data);
                }
            }
            catch (Exception e)
            {
                // This is reached when reading ClientConfiguration or Platinum.LogEvent throws.
                // The failure is only logged, and the sync result is still returned.
                Logger?.Error(new LogMessage { Message = "Failed to log Platinum event", ExceptionList = e.GetInnerExceptionMessages().ToList(), MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            }

            // This returns the sync result, or the default result when the sync threw; a failure
            // while reporting to Platinum never changes it.
            return result;
        }

        /// <summary>
        /// Message Sync
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Ruleset result</returns>
        public async Task<RulesetResult> SyncMessages(PluginContext context)
        {
            var result = new RulesetResult();
            // Initialize runs before the request is built, so any missing bookkeeping fields are
            // seeded and persisted first.
            await Initialize().ConfigureAwait(false);

            //get current datetime, it will be set as LastSuccessfulSyncDate when done successfully 
            var currentSyncStartDateTime = DateTime.UtcNow;

            //get message sync request;
            result = await CreateMessageSyncRequest(context, currentSyncStartDateTime).ConfigureAwait(false);
            // A result that has not passed is returned as is. The server is not contacted and
            // neither sync marker is moved.
            if (!result.Passed)
            {
                Logger?.Debug(new LogMessage { Message = "Failed to create MessageSyncRequest", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                return result;
            }

            // These counts use null-conditional access and fall back to 0, so a request section
            // that is null logs as zero entries.
            Logger?.Debug(new LogMessage { Message = $"Request contains {Request?.ChangedMetadataMessage?.MetadataChanges?.Count ?? 0 } metadata", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"Request contains {Request?.InstalledPlugInsMessage?.InstalledPlugIns?.Count ?? 0 } plugins", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"Request contains {Request?.ServerMessageStatusesMessage?.ServerMessageStatuses?.Count ?? 0 } messages", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"Request contains {Request?.NewErrorsMessage?.ErrorChanges?.Count ?? 0 } errors", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });

            // Connection settings are read from the application config on every sync and handed to
            // ServerApi under the MessageSync constant names. A missing app setting yields a null
            // Value.
            var configurationList = new List<NeonField>
            {
                new NeonField {Name = Constants.MessageSync.WebSvcPath, Value = ConfigurationManager.AppSettings["webSvcPath"]},
                new NeonField {Name = Constants.MessageSync.ApiKey, Value = ConfigurationManager.AppSettings["ApiKey"]},
                new NeonField {Name = Constants.MessageSync.WebSvcEndPoint, Value = ConfigurationManager.AppSettings["WebSvcEndPoint"]},
                new NeonField {Name = Constants.MessageSync.SecretKey, Value = ConfigurationManager.AppSettings["SecretKey"]},
                new NeonField {Name = Constants.MessageSync.ProxyDefaultRequestHeaderKey, Value = ConfigurationManager.AppSettings["ProxyDefaultRequestHeaderKey"]}
            };

            // Only the path and endpoint are logged in clear. The ApiKey and SecretKey entries
            // (indexes 1 and 3) are masked, and the proxy header key at index 4 is not logged.
            // These indexes must stay in step with the list order above.
            Logger?.Debug(new LogMessage { Message = $"config: {configurationList[0].Name} {configurationList[0].Value}", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"config: {configurationList[1].Name} ***", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"config: {configurationList[2].Name} {configurationList[2].Value}", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            Logger?.Debug(new LogMessage { Message = $"config: {configurationList[3].Name} ***", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });

            //connect to server api to send the message.
            var serverResponse = await new ServerApi(Repository, Logger).SyncMessageSender(Request, configurationList).ConfigureAwait(false);
            // The count prints empty when the response or its Entity is null. The next line reads
            // serverResponse.Entity directly, so a null response throws there and ExecuteTask logs
            // it as a failed sync.
            Logger?.Debug(new LogMessage { Message = $"{serverResponse?.Entity?.Count} envelopes received from server", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
            result = await ProcessServerResponse(serverResponse.Entity).ConfigureAwait(false);
            Logger?.Debug(new LogMessage { Message = $"Set LastSuccessfulSyncDate to {currentSyncStartDateTime}", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });

            // The stored value is the start time captured before the request was built, not the
            // finish time, so changes made while this sync ran fall after it. It is stored
            // whatever outcome ProcessServerResponse returned.
            await DatabaseHelper.SetLastSuccessfulSyncDate(Repository, currentSyncStartDateTime).ConfigureAwait(false);

            //if Error has been created/updated since the last sync
            if (Request.NewErrorsMessage?.ErrorChanges?.Count > 0)
            {
                //set LastSuccessfulSyncErrorId with Error.Id
                var lastSuccessfulSentErrorId = await DatabaseHelper.GetMaxErrorIdInRequest(Repository).ConfigureAwait(false);
                // This is reached only when the request carried at least one error change, so a
                // sync with no new errors leaves the stored error id as it was.
                Logger?.Debug(new LogMessage { Message = $"Set LastSuccessfulSyncErrorId to {lastSuccessfulSentErrorId}", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                await DatabaseHelper.SetLastSuccessfulSyncErrorId(Repository, lastSuccessfulSentErrorId).ConfigureAwait(false);
            }

            // The result is the one from ProcessServerResponse; the marker updates above do not
            // change it.
            return result;
        }

        /// <summary>
        /// Looks up this task's PluginTask row by Name, then its PluginTaskConfiguration and its
        /// NeonField metadata, and seeds three bookkeeping fields when they are absent. Both rows
        /// are required to exist.
        /// </summary>
        private async Task Initialize()
        {
            // The task name is matched case-insensitively, and the first match is taken if several
            // rows share the name.
            var messageSyncPluginTasks = await Repository.WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase)).ConfigureAwait(false);
            var messageSyncPluginTask = messageSyncPluginTasks.FirstOrDefault();
            var messageSyncPluginTaskConfigurations = await Repository.WhereAsync<PluginTaskConfiguration>(pt => pt.Id == messageSyncPluginTask.ConfigurationId).ConfigureAwait(false);
            var messageSyncPluginTaskConfiguration = messageSyncPluginTaskConfigurations.FirstOrDefault();

            //get metadata list 
            var metaDataList = await Repository.WhereAsync<NeonField>(nf => nf.PluginTaskConfigurationId == messageSyncPluginTaskConfiguration.Id).ConfigureAwait(false);
            // The loaded metadata is attached to the configuration entity, so fields added below
            // join the existing ones in the list that the update at the end receives.
            messageSyncPluginTaskConfiguration.PluginTaskConfigurationMetadata = metaDataList.ToList();

            // Field names are matched case-sensitively here, unlike the task name above. A field
            // that exists with a null Value counts as missing, so another entry with the same name
            // is added.
            var lastSuccessfulSyncDateTime = metaDataList.Where(nf => nf.Name.Equals("LastSuccessfulSentDateTime"))?.FirstOrDefault()?.Value;
            if (lastSuccessfulSyncDateTime == null)
            {
                Logger?.Debug(new LogMessage { Message = $"LastSuccessfulSyncDateTime NeonField is null, initialize it", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                messageSyncPluginTaskConfiguration.PluginTaskConfigurationMetadata.Add(new NeonField
                {
                    PluginTaskConfigurationId = messageSyncPluginTaskConfiguration.Id,
                    DataType = Core.DataType.Date,
                    Name = "LastSuccessfulSentDateTime",
                    Value = $"{DateTime.UtcNow.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)}"
                });
            }

            var lastSuccessfulSyncErrorId = metaDataList.Where(nf => nf.Name.Equals("LastSuccessfulSentErrorId"))?.FirstOrDefault()?.Value;
            if (lastSuccessfulSyncErrorId == null)
            {
                Logger?.Debug(new LogMessage { Message = $"LastSuccessfulSyncErrorId NeonField is null, initialize it", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                // Both integer markers start at the text "0".
                messageSyncPluginTaskConfiguration.PluginTaskConfigurationMetadata.Add(new NeonField
                {
                    PluginTaskConfigurationId = messageSyncPluginTaskConfiguration.Id,
                    DataType = Core.DataType.Int,
                    Name = "LastSuccessfulSentErrorId",
                    Value = "0"
                });
            }

            var maxErrorIdInRequest = metaDataList.Where(nf => nf.Name.Equals("MaxErrorIdInRequest"))?.FirstOrDefault()?.Value;
            if (maxErrorIdInRequest == null)
            {
                Logger?.Debug(new LogMessage { Message = $"MaxErrorIdInRequest NeonField is null, initialize it", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                messageSyncPluginTaskConfiguration.PluginTaskConfigurationMetadata.Add(new NeonField
                {
                    PluginTaskConfigurationId = messageSyncPluginTaskConfiguration.Id,
                    DataType = Core.DataType.Int,
                    Name = "MaxErrorIdInRequest",
                    Value = "0"
                });
            }

            // The configuration is written back only when at least one field was seeded, so a task
            // that already has all three fields causes no update.
            if (lastSuccessfulSyncDateTime == null || lastSuccessfulSyncErrorId == null || maxErrorIdInRequest == null)
            {
                await EntityUpdateHelper.UpdatePluginTaskConfigurationEntityAsync(Repository, messageSyncPluginTaskConfiguration).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Create MessageSyncRequest
        /// </summary>
        /// <param name="context"></param>
        /// <param name="currentSyncStartDateTime"></param>
        /// <returns></returns>
        public async Task<RulesetResult> CreateMessageSyncRequest(PluginContext context, DateTime currentSyncStartDateTime)
        {
            var result = new RulesetResult();
            var configuration = await DatabaseHelper.GetCurrentConfiguration(Repository);
            // A missing configuration ends the build with Outcome.Incomplete, and Request keeps
            // whatever value it had before.
            if (configuration == null)
            {
                Logger?.Debug(new LogMessage { Message = $"configuration is null", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                result.Outcome = Outcome.Incomplete;
                return result;
            }

            // A missing DeviceIdentifier, or a DataCenterId of zero or below, also returns
            // Incomplete before Request is replaced.
            if (!configuration.DeviceIdentifier.HasValue || configuration.DataCenterId <= 0)
            {
                Logger?.Debug(new LogMessage { Message = $"DeviceIdentifier is null or DataCenterId is invalid", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                result.Outcome = Outcome.Incomplete;
                return result;
            }

            // A fresh random string is made on every sync. The shared secret is derived from the
            // device identifier alone, and the hash combines identifier, secret and random string;
            // the hash and the random string are both carried in the request.
            var randomString = Security.HmacHelper.MakeRandomString();
            var secret = Security.HmacHelper.MakeSharedSecret(configuration.DeviceIdentifier.Value);
            var hash = Security.HmacHelper.ClientHash(configuration.DeviceIdentifier.Value, secret, randomString);

            Request = new MessageSyncRequest(
                configuration.DeviceIdentifier.Value,
                configuration.ClientVersion,
                configuration.DataCenterId)
            {
                Hash = hash,
                RandomString = randomString
            };

            // The metadata, plugin and message-status queries all receive the same pair of bounds,
            // the stored last successful sync date and the captured start time. Errors are fetched
            // without any dates.
            var lastSuccessfulSyncDate = await DatabaseHelper.GetLastSuccessfulSyncDate(Repository);
            Request.ChangedMetadataMessage = await DatabaseHelper.GetMetadata(Repository, lastSuccessfulSyncDate, currentSyncStartDateTime);
            Request.InstalledPlugInsMessage = await DatabaseHelper.GetPlugins(Repository, lastSuccessfulSyncDate, currentSyncStartDateTime);
            Request.ServerMessageStatusesMessage = await DatabaseHelper.GetChangedMessages(Repository, lastSuccessfulSyncDate, currentSyncStartDateTime);
            Request.NewErrorsMessage = await DatabaseHelper.GetChangedErrors(Repository);
            return result;
        }

        /// <summary>
        /// Process server messages
        /// </summary>
        /// <param name="envelopes"></param>
        public async Task<RulesetResult> ProcessServerResponse(List<ServerMessageEnvelope> envelopes)
        {
            //assume it fails until proven otherwise. 
            var result = new RulesetResult(Outcome.Incomplete);

            // A null envelope list returns Incomplete without touching the database. An empty list
            // passes this check and ends as Changed with no messages inserted.
            if (envelopes == null)
            {
                Logger?.Debug(new LogMessage { Message = $"No envelopes to process", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                return result;
            }

            // This Complete outcome is later replaced by the result of the database update, which
            // is then forced to Changed.
            result.Outcome = Outcome.Complete;

            // Existing messages are loaded once, before the loop, and only these rows are checked
            // for duplicates. Two messages with the same MessageId in one response are therefore
            // both added to newMessages.
            var existingMessages = await Repository.SelectAsync<Message>().ConfigureAwait(false);
            var newMessages = new List<Message>();

            // build up our ready list of messages to process, and map our response entity model to production model. 
            // Each message is handled in turn and awaited, so newMessages is complete before it is
            // saved below.
            foreach (var envelope in envelopes)
            {
                // A null Messages list is treated as empty, so such an envelope contributes
                // nothing.
                foreach (var m in envelope.Messages ?? new List<ServerMessage>())
                {
                    // Template values outside the MessageTemplate enum are set to NonDefined
                    // before mapping, so Mapper.Map only sees defined values. Both these coerced
                    // templates and templates that are NonDefined from the server are warned
                    // about.
                    if (!Enum.IsDefined(typeof(MessageTemplate), m.Template))
                    {
                        m.Template = MessageTemplate.NonDefined;
                    }

                    if (m.Template == MessageTemplate.NonDefined)
                    {
                        Logger?.Warn(new LogMessage { Message = $"MessageId {m.MessageId} recieved from server has unknown MessageTemplate", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                    }

                    var message = Mapper.Map<ServerMessage, Message>(m);
                    // EnvelopeId ties each message to its envelope. Every message of an envelope
                    // gets its own new list of freshly mapped envelope rules.
                    message.EnvelopeId = envelope.Id;

                    //envelpe rules
                    message.EnvelopeRules = new List<Core.Models.MetaDataRuleModel>();
                    foreach (var rule in envelope.Rules)
                    {
                        var metaDataRuleModel = Mapper.Map<ClientServerCommunication.Models.MetaDataRuleModel, Core.Models.MetaDataRuleModel>(rule);
                        message.EnvelopeRules.Add(metaDataRuleModel);
                    }

                    //get metadata for rule engine
                    var metadataList = await DatabaseHelper.GetExistingMetadata(Repository).ConfigureAwait(false);

                    //run rule engine
                    message.MessageStatus = RunRulesEngine(message, metadataList);

                    // Plugin rules are checked only for messages that passed the envelope rules
                    // and the date checks. RulesCheckFailed and Expired messages keep that status.
                    if (message.MessageStatus == ServerMessageStatus.NotInstalled || message.MessageStatus == ServerMessageStatus.Downloaded)
                    {
                        // plugin rules
                        message.EnvelopePluginRules = new List<Core.Models.MetaDataRuleModel>();
                        foreach (var plugin in envelope.PluginRules)
                        {
                            // Each plugin rule becomes two rule models, one for the plugin name
                            // and one for its version, each with its own value and operator. An
                            // operator number outside OperatorEnum becomes NonDefined instead of
                            // producing an undefined cast.
                            Core.Models.MetaDataRuleModel m1 = new Core.Models.MetaDataRuleModel();
                            m1.Name = plugin.PluginName;
                            m1.Value = plugin.PluginNameValue;
                            if (Enum.IsDefined(typeof(OperatorEnum), Convert.ToInt32(plugin.PluginNameOperator)))
                            {
                                m1.Operator = (OperatorEnum)Convert.ToInt32(plugin.PluginNameOperator);
                            }
                            else
                            {
                                m1.Operator = OperatorEnum.NonDefined;
                            }
                            message.EnvelopePluginRules.Add(m1);
                            m1 = new Core.Models.MetaDataRuleModel();
                            m1.Name = plugin.PluginVersion;
                            m1.Value = plugin.PluginVersionValue;
                            if (Enum.IsDefined(typeof(OperatorEnum), Convert.ToInt32(plugin.PluginVersionOperator)))
                            {
                                m1.Operator = (OperatorEnum)Convert.ToInt32(plugin.PluginVersionOperator);
                            }
                            else
                            {
                                m1.Operator = OperatorEnum.NonDefined;
                            }
                            message.EnvelopePluginRules.Add(m1);
                        }

                        // Installed plugins are tried one at a time; the status is overwritten per
                        // plugin, and the loop stops at the first plugin that yields NotInstalled
                        // or Downloaded. If none does, the last plugin's status (RulesCheckFailed
                        // or Expired) is kept. With no installed plugins, the status from
                        // RunRulesEngine stands.
                        var plugins = await Repository.SelectAsync<Core.Models.Plugin>().ConfigureAwait(false);
                        foreach (var plugin in plugins)
                        {
                            var pluginMetadata = await DatabaseHelper.PluginDataToNeonField(plugin);
                            message.MessageStatus = RunPluginRulesEngine(message, pluginMetadata);
                            if (message.MessageStatus == ServerMessageStatus.NotInstalled || message.MessageStatus == ServerMessageStatus.Downloaded)
                            {
                                // ServerMessageStatus updated, no needed to process remaining PluginRules
                                break;
                            }
                        }
                    }

                    //only add new messages not already in database
                    var existingMessage = existingMessages.FirstOrDefault(x => x.MessageId.Equals(m.MessageId));
                    // Messages are fully evaluated before this check, so a message already in the
                    // database still runs through the rules before it is dropped.
                    if (existingMessage == null)
                    {
                        newMessages.Add(message);
                    }
                    else
                    {
                        Logger?.Debug(new LogMessage { Message = $"Message {m.MessageId} exists in database, ignore", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });
                    }
                }
            }

            Logger?.Debug(new LogMessage { Message = $"Insert {newMessages.Count} messages to the database", MethodBase = System.Reflection.MethodInfo.GetCurrentMethod() });

            // The outcome returned by the update helper is overwritten with Changed, so any
            // non-null envelope list reports Changed, even when newMessages is empty.
            result = await DatabaseHelper.UpdateRepositoryWithNewServerMessages(Repository, newMessages);

            result.Outcome = Outcome.Changed;
            return result;
        }

        /// <summary>
        /// Rule Engine
        /// </summary>
        /// <param name="message"></param>
        /// <param name="metaData"></param>
        /// <returns></returns>
        private ServerMessageStatus RunRulesEngine(Message message, List<NeonField> metaData)
        {

            // The status is decided in three stages, and each stage runs only when the previous
            // one left NotDownloaded or ReceivedInvalid: envelope rules, then start and expiry
            // dates, then manifest state. ReceivedInvalid is never returned. The possible results
            // are RulesCheckFailed, Expired, NotInstalled and Downloaded, and a null message gives
            // NotInstalled.
            var serverMessageStatus = ServerMessageStatus.ReceivedInvalid;

            //rules check
            if (message?.EnvelopeRules != null && message.EnvelopeRules.Any())
            {
                // A new RulesEngine is created on each call and matched against the supplied
                // metadata. A message with no envelope rules skips matching and goes on to the
                // date checks as if it had passed.
                var rulesPass = new RulesEngine.RulesEngine().Match(metaData, message.EnvelopeRules);

                serverMessageStatus = rulesPass
                    ? ServerMessageStatus.NotDownloaded
                    : ServerMessageStatus.RulesCheckFailed;
            }

            //expire/startdate check
            if (serverMessageStatus == ServerMessageStatus.NotDownloaded || serverMessageStatus == ServerMessageStatus.ReceivedInvalid)
            {
                // A null date skips its check. A message that has not started yet is also marked
                // Expired, the same as one past its expiry; for example, a start date one hour
                // from now gives Expired.
                if (message?.MessageExpireDate != null && message.MessageExpireDate < DateTime.UtcNow)
                {
                    serverMessageStatus = ServerMessageStatus.Expired;
                }

                if (message?.MessageStartDate != null && message.MessageStartDate > DateTime.UtcNow)
                {
                    serverMessageStatus = ServerMessageStatus.Expired;
                }
            }

            if (serverMessageStatus == ServerMessageStatus.NotDownloaded || serverMessageStatus == ServerMessageStatus.ReceivedInvalid)
            {
                // Passing every check gives NotInstalled, which is upgraded to Downloaded when no
                // automatic manifest item is left to fetch.
                serverMessageStatus = ServerMessageStatus.NotInstalled;

                if (message != null)
                {
                    //check if message should be in Downloaded status
                    var downloaded = ((message.ManifestItems == null) ||
                                      (message.ManifestItems != null && message.ManifestItems.Count == 0) ||
                                      (message.ManifestItems != null && message.ManifestItems.Where(m => m.IsManual == false).ToList().TrueForAll(m => m.IsDownloaded == true)));

                    //if the message does not require manual download and all manifests have been downloaded.
                    if (downloaded)
                    {
                        // Downloaded applies when ManifestItems is null or empty, or when every
                        // item with IsManual false has IsDownloaded true. TrueForAll on an empty
                        // filtered list is true, so a message whose items are all manual counts as
                        // Downloaded. Example: one manual item not downloaded plus one automatic
                        // item downloaded gives Downloaded, while a single automatic item not
                        // downloaded stays NotInstalled.
                        serverMessageStatus = ServerMessageStatus.Downloaded;
                    }
                }
            }

            return serverMessageStatus;
        }

        /// <summary>
        /// Plugin Rule Engine
        /// </summary>
        /// <param name="message"></param>
        /// <param name="metaData"></param>
        /// <returns></returns>
        private ServerMessageStatus RunPluginRulesEngine(Message message, List<NeonField> metaData)
        {

            // This uses the same staged evaluation as RunRulesEngine, but against
            // EnvelopePluginRules and one plugin's metadata. A null or empty plugin rule list
            // skips matching and goes straight to the date and manifest checks.
            var serverMessageStatus = ServerMessageStatus.ReceivedInvalid;

            //rules check
            if (message?.EnvelopePluginRules != null && message.EnvelopePluginRules.Any())
            {
                // The name and version rule pairs built for the envelope's plugin rules are
                // matched against the NeonFields produced for a single installed plugin.
                var rulesPass = new RulesEngine.RulesEngine().Match(metaData, message.EnvelopePluginRules);

                serverMessageStatus = rulesPass
                    ? ServerMessageStatus.NotDownloaded
                    : ServerMessageStatus.RulesCheckFailed;
            }

            //expire/startdate check
            if (serverMessageStatus == ServerMessageStatus.NotDownloaded || serverMessageStatus == ServerMessageStatus.ReceivedInvalid)
            {
                // Dates are checked again here against the current time, so a message that passes
                // its expiry between the two calls ends as Expired.
                if (message?.MessageExpireDate != null && message.MessageExpireDate < DateTime.UtcNow)
                {
                    serverMessageStatus = ServerMessageStatus.Expired;
                }

                if (message?.MessageStartDate != null && message.MessageStartDate > DateTime.UtcNow)
                {
                    serverMessageStatus = ServerMessageStatus.Expired;
                }
            }

            if (serverMessageStatus == ServerMessageStatus.NotDownloaded || serverMessageStatus == ServerMessageStatus.ReceivedInvalid)
            {
                serverMessageStatus = ServerMessageStatus.NotInstalled;

                if (message != null)
                {
                    //check if message should be in Downloaded status
                    var downloaded = ((message.ManifestItems == null) ||
                                      (message.ManifestItems != null && message.ManifestItems.Count == 0) ||
                                      (message.ManifestItems != null && message.ManifestItems.Where(m => m.IsManual == false).ToList().TrueForAll(m => m.IsDownloaded == true)));

                    //if the message does not require manual download and all manifests have been downloaded.
                    if (downloaded)
                    {
                        // This uses the same manifest test as RunRulesEngine, so a change to one
                        // test needs the same change in the other to keep both statuses
                        // consistent.
                        serverMessageStatus = ServerMessageStatus.Downloaded;
                    }
                }
            }

            return serverMessageStatus;
        }
    }
}
