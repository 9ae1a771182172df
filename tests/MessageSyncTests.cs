/*
 * Runs the message sync task the way the scheduler does, through a loader composed over
 * MessageSyncPlugin alone, against a StandInServer on the port the task's app settings name.
 * CreateDataFolder writes the server's settings and two envelopes, and CreateDatabase seeds the
 * Application row, three metadata values and one error for the client to send. The tests then
 * check both the exchange the server logged to a StringWriter and the messages the client stored.
 * A server holding the same secret accepts the signed requests and the client stores both messages
 * with different statuses; a server holding a different secret refuses them and nothing is stored.
 * Each test deletes its database and data folder in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BackendServer;
using Newtonsoft.Json;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.MessageSyncPlugin;
using Xunit;

namespace Torritix.D3.Tests
{
    [Collection("Database")]
    public class MessageSyncTests
    {
        /// <summary>
        /// The client's signing keys are read from app settings; the server gets this API key and,
        /// by default, this secret.
        /// </summary>
        private const string ApiKey = "test-api-key";
        private const string SecretKey = "test-secret-key";
        /// <summary>
        /// Generated once per process and placed in the envelopes, so the stored messages can be
        /// matched back to them.
        /// </summary>
        private static readonly Guid MatchingMessageId = Guid.NewGuid();
        private static readonly Guid FailingMessageId = Guid.NewGuid();

        /// <summary>
        /// A data folder for the stand-in: its settings and two envelopes, one whose rules hold for
        /// the metadata the test stores and one whose rule does not.
        /// </summary>
        private static string CreateDataFolder(string secretKey = SecretKey)
        {
            // A unique folder per call, so the two tests never share envelopes.
            var folder = Path.Combine(Path.GetTempPath(), "MessageSyncTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "messagesync"));
            // The server's settings; only the secret varies, which lets a test make signature
            // checks fail.
            File.WriteAllText(Path.Combine(folder, "settings.json"), JsonConvert.SerializeObject(new
            {
                ApiKey,
                SecretKey = secretKey,
                EventHubName = "messagesync",
                EventHubKeyName = "SendRule",
                EventHubKey = "test-event-hub-key"
            }));

            // Builds one envelope that is valid from a day ago to 30 days ahead and holds a single
            // SingleOffer message with a Title property equal to the envelope's name.
            object Envelope(string name, Guid messageId, object[] rules) => new
            {
                Id = Guid.NewGuid(),
                Name = name,
                StartDate = DateTime.UtcNow.AddDays(-1),
                EndDate = DateTime.UtcNow.AddDays(30),
                Rules = rules,
                PluginRules = new[]
                {
                    new
                    {
                        // The plug-in rule names MessageSyncPlugin, the one plug-in the loader
                        // registers.
                        PluginName = "PluginName", PluginNameOperator = "13", PluginNameValue = typeof(MessageSyncPlugin).FullName,
                        PluginVersion = "PluginVersion", PluginVersionOperator = "16", PluginVersionValue = "0", PlugindataType = "String"
                    }
                },
                Messages = new[]
                {
                    new
                    {
                        // The id the test later looks for among the stored messages.
                        MessageId = messageId,
                        Name = name + " message",
                        Template = "SingleOffer",
                        StartDate = DateTime.UtcNow.AddDays(-1),
                        EndDate = DateTime.UtcNow.AddDays(30),
                        Properties = new[] { new { Name = "Title", Value = name, DataType = "String" } }
                    }
                }
            };

            // The Matching envelope's rules hold for the seeded metadata (service tag 7TQK2M3 and
            // GeoId 244, which is greater than or equal to 244). The Failing envelope's rule asks
            // for a platform name other than the one seeded.
            File.WriteAllText(Path.Combine(folder, "messagesync", "envelopes.json"), JsonConvert.SerializeObject(new[]
            {
                Envelope("Matching", MatchingMessageId, new object[]
                {
                    new { Name = "ServiceTag", Operator = "Equal", MetadataType = "String", Value = "7TQK2M3" },
                    new { Name = "GeoId", Operator = "GreaterThanOrEqual", MetadataType = "Number", Value = "244" }
                }),
                Envelope("Failing", FailingMessageId, new object[]
                {
                    new { Name = "PlatformName", Operator = "Equal", MetadataType = "String", Value = "Latitude 7440" }
                })
            }));
            return folder;
        }

        /// <summary>The port of WebSvcEndPoint in tests/app.config (the settings the task reads).</summary>
        private const int Port = 8739;

        private static ClientDataSQLiteRepository CreateDatabase(Guid clientId)
        {
            // Unlike JobTests, no injector repository is made first; the database made here is the
            // one the task opens.
            var repository = new ClientDataSQLiteRepository("MessageSyncTests" + Guid.NewGuid().ToString("N"));
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            repository.Insert(new Application
            {
                Name = "Torritix Digital Delivery",
                Version = "1.0.0.0",
                InstallDate = DateTime.Now,
                ClientConfiguration = new ClientConfiguration { FirstRunDate = DateTime.UtcNow, SharedSecret = string.Empty, DeviceIdentifier = clientId, DataCenterId = 1 }
            });

            // Metadata as the metadata manager stores it: one row per value, its field linked by MetadataRefId.
            foreach (var field in new[]
            {
                new NeonField(Constants.Metadata.MetadataServiceTag, "7TQK2M3", "String"),
                new NeonField(Constants.Metadata.MetadataPlatformName, "XPS 13 9310", "String"),
                new NeonField(Constants.Metadata.MetadataGeoId, "244", "Number")
            })
            {
                // ValueHasChanged is true on every value, so the server logs each as "(changed)".
                repository.Insert(new Metadata { Scope = MetadataScope.InstanceScope, ValueHasChanged = true, Field = new List<NeonField> { field } });
            }

            // The message and properties of this error reach the server concatenated, as the
            // assertion below expects.
            repository.Insert(new Error { Level = "Error", Timestamp = DateTime.UtcNow.ToString("o"), RenderedMessage = "Download of app 42 failed", Properties = "{\"ErrCode\":\"DL-1\"}" });
            return repository;
        }

        private static ILoader CreateLoader(IClientDataRepository repository)
        {
            // Only Loader and MessageSyncPlugin are in the catalog, so the request lists one
            // plug-in.
            var container = new CompositionContainer(new TypeCatalog(typeof(Loader), typeof(MessageSyncPlugin)));
            container.ComposeExportedValue<IClientDataRepository>(repository);
            // A fresh Win32Logging rather than the injector's logger.
            container.ComposeExportedValue<IWin32Logging>(new Win32Logging());
            return container.GetExportedValue<ILoader>();
        }

        [Fact]
        public async Task MessageSyncTask_SendsSignedRequestToTheStandIn_AndStoresTheServerMessages()
        {
            var data = CreateDataFolder();
            var log = new StringWriter();
            var clientId = Guid.NewGuid();
            var repository = CreateDatabase(clientId);
            try
            {
                using (var server = new StandInServer(Port, data, log))
                {
                    server.Start();

                    // As the scheduler runs it.
                    var result = CreateLoader(repository).SyncExecute(typeof(MessageSyncPlugin).FullName, typeof(MessageSyncPluginTask).FullName);

                    // Changed is the outcome expected when server messages were stored.
                    Assert.Equal(Outcome.Changed, result.Outcome);
                }

                // Read after the using block has disposed the server, so every log line it wrote
                // is present.
                var received = log.ToString();
                // The endpoint lookup carries the GeoID and passes the server's HMAC check.
                Assert.Contains($"endpoint lookup from client {clientId}, GeoID 244: HMAC ok", received);
                Assert.Contains($"message sync request of client {clientId}, version 1.0.0.0, data center 1", received);
                Assert.Contains("metadata (3): ServiceTag=7TQK2M3 (changed), PlatformName=XPS 13 9310 (changed), GeoId=244 (changed)", received);
                Assert.Contains($"plug-ins (1): {typeof(MessageSyncPlugin).FullName}", received);
                Assert.Contains("errors (1)", received);
                Assert.Contains("Download of app 42 failed{\"ErrCode\":\"DL-1\"}", received);
                // The client response passed the HMAC check and carried both envelopes.
                Assert.Contains($"get client response for client {clientId}: HMAC ok, 2 envelopes", received);

                var messages = await repository.SelectAsync<Message>();
                Assert.Equal(2, messages.Count());
                var matching = messages.Single(m => m.MessageId == MatchingMessageId);
                // The message whose rules held is Downloaded; the other is marked RulesCheckFailed
                // below.
                Assert.Equal(ServerMessageStatus.Downloaded, matching.MessageStatus);
                Assert.Equal(MessageTemplate.SingleOffer, matching.MessageTemplate);
                Assert.Equal("Matching message", matching.MessageName);
                // Message properties are stored as NeonField rows linked to the message through
                // NeonRefId.
                var title = (await repository.WhereAsync<NeonField>(f => f.NeonRefId == matching.Id)).Single();
                Assert.Equal(("Title", "Matching"), (title.Name, title.Value));
                Assert.Equal(ServerMessageStatus.RulesCheckFailed, messages.Single(m => m.MessageId == FailingMessageId).MessageStatus);

                // The errors sent are remembered, so the next sync sends only newer ones.
                Assert.Equal(1, await DatabaseHelper.GetLastSuccessfulSyncErrorId(repository));
            }
            finally
            {
                await repository.DeleteDatabase();
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public async Task MessageSyncTask_SignedWithAnotherSecret_IsRefusedByTheStandIn_AndStoresNothing()
        {
            // The stand-in expects another secret than the client's settings hold.
            var data = CreateDataFolder("another-secret-key");
            var log = new StringWriter();
            var clientId = Guid.NewGuid();
            var repository = CreateDatabase(clientId);
            try
            {
                using (var server = new StandInServer(Port, data, log))
                {
                    server.Start();
                    // The result is ignored: the server's log and the empty Message table are what
                    // show the refusal.
                    CreateLoader(repository).SyncExecute(typeof(MessageSyncPlugin).FullName, typeof(MessageSyncPluginTask).FullName);
                }

                Assert.Contains($"endpoint lookup from client {clientId}: API key or HMAC wrong, refused", log.ToString());
                // The refusal comes at the endpoint lookup, so no sync request ever follows it.
                Assert.DoesNotContain("message sync request of client", log.ToString());
                Assert.Empty(await repository.SelectAsync<Message>());
            }
            finally
            {
                await repository.DeleteDatabase();
                Directory.Delete(data, true);
            }
        }
    }
}
