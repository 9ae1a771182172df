/*
 * Drives Service's private HSA message handler over a real named pipe. The constructor starts the
 * pipe interface on a unique name, guarded by a static lock and flag, so it starts only once and
 * stays running. It also creates a fresh SQLite database and puts a small MEF container into
 * DependencyInjector through reflection. It then builds a Service, sets its non-public properties
 * by reflection, and subscribes its private OnHsaMessageReceived to HSAInterface.HsaMessage;
 * Dispose undoes the subscription and container and deletes the database. Tests send XML through
 * Send, which frames each message as a length-prefixed UTF-8 block and collects replies until a
 * login-details reply ends them. They then inspect the replies, the recording loader, the
 * in-memory registry, the NGA call count and the stored rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.CustomDbReaders;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.PluginManager;
using Xunit;
using static Torritix.D3.Core.Constants;

namespace Torritix.D3.Tests
{
    /// <summary>
    /// Client messages sent over the HSA pipe (on a name of its own) to Service.OnHsaMessageReceived,
    /// which the service's provider answers from a test database. The loader, registry and NGA
    /// notification are recording stand-ins.
    /// </summary>
    [Collection("Database")]
    public class HsaTests : IDisposable
    {
        /// <summary>
        /// Static, because xUnit builds a new instance per test while the pipe interface must be
        /// started only once.
        /// </summary>
        private static readonly object _interfaceLock = new object();
        private static bool _interfaceStarted;

        private readonly ClientDataSQLiteRepository _repository;
        private readonly RecordingLoader _loader = new RecordingLoader();
        private readonly MemoryRegistry _registry = new MemoryRegistry();
        private readonly RecordingNgaNotification _nga = new RecordingNgaNotification();
        /// <summary>
        /// Kept so Dispose can remove this exact delegate; otherwise an earlier test's service
        /// would keep handling messages sent by later tests.
        /// </summary>
        private readonly HsaMessageEventHandler _handler;
        private readonly Service _service;

        public HsaTests()
        {
            lock (_interfaceLock)
            {
                if (!_interfaceStarted)
                {
                    // The name is set before StartInterface; a per-run unique name keeps the tests
                    // off any other pipe.
                    HSAInterface.PipeName = "D3HsaTests" + Guid.NewGuid().ToString("N");
                    HSAInterface.StartInterface();
                    _interfaceStarted = true;
                }
            }

            // Each test instance gets its own database, deleted in Dispose.
            _repository = new ClientDataSQLiteRepository("HsaTests" + Guid.NewGuid().ToString("N"));
            _repository.CreateDatabaseIfNotExist();
            _repository.InitializeDatabaseTables();

            var logger = new Win32Logging();
            var provider = new HsaServerCommunicationProvider(new GuidanceReader(_repository), _nga, logger);

            // The handler resolves its providers through DependencyInjector on every message.
            var container = new CompositionContainer();
            container.ComposeExportedValue<IObjectSerializationProvider>(new ObjectSerializationProvider());
            container.ComposeExportedValue<IHsaServerCommunicationProvider>(provider);
            // Replaces DependencyInjector's non-public container for the rest of this test.
            SetDependencyContainer(container);

            // As InitializeService leaves it once start-up has run.
            _service = new Service();
            SetProperty("Logger", logger);
            SetProperty("ClientDataRepository", _repository);
            SetProperty("Loader", _loader);
            SetProperty("RegistryHelper", _registry);
            SetProperty("EntitlementCheckComplete", true);

            // GetMethod finds the private instance handler. CreateDelegate binds it to this test's
            // service and throws if its signature does not match HsaMessageEventHandler.
            var method = typeof(Service).GetMethod("OnHsaMessageReceived", BindingFlags.Instance | BindingFlags.NonPublic);
            _handler = (HsaMessageEventHandler)Delegate.CreateDelegate(typeof(HsaMessageEventHandler), _service, method);
            HSAInterface.HsaMessage += _handler;
        }

        public void Dispose()
        {
            // Unsubscribes first, so no message reaches a service whose database is about to be
            // deleted.
            HSAInterface.HsaMessage -= _handler;
            SetDependencyContainer(null);
            // Blocks on the asynchronous delete, because Dispose cannot be awaited.
            _repository.DeleteDatabase().Wait();
        }

        /// <summary>
        /// After DependencyInjector.Initialize, the resolved provider must be the concrete
        /// HsaServerCommunicationProvider.
        /// </summary>
        [Fact]
        public void Provider_IsComposedByTheServiceContainer()
        {
            DependencyInjector.Initialize();

            Assert.IsType<HsaServerCommunicationProvider>(DependencyInjector.GetDependency<IHsaServerCommunicationProvider>());
        }

        [Fact]
        public void IsAlive_IsAnswered_ThenEntitlementAndGuidanceRun()
        {
            var replies = Send("<HsaCommunicationMessage><IsAliveMessage><Message>IsAlive</Message></IsAliveMessage></HsaCommunicationMessage>");

            Assert.Equal("IsAlive", Assert.Single(replies).IsAliveMessage.Message);
            // The loader recorded the Cirrus task first and then the SA task, and nothing else.
            Assert.Equal(new[] { Plugins.CirrusPluginTaskName, Plugins.SAPluginTaskName }, _loader.Tasks);
        }

        [Fact]
        public void MalformedMessage_GetsNoReply_AndTheChannelStillAnswers()
        {
            // Send waits for the reply to a login-details message sent after it on the same
            // connection, which comes only if the channel still answers.
            Assert.Empty(Send("<HsaCommunicationMessage><IsAliveMessage>"));
            // The broken message started no plug-in task.
            Assert.Empty(_loader.Tasks);
        }

        [Fact]
        public void Notifications_AreSent_ThenMarkedDisplayedAsReported()
        {
            // null means no icon folder: the manifest item has no local location and the
            // application has no icon path.
            var messageId = SeedGuidedApplication(null);
            _registry.SaveSetting(RegistrySettings.D3HasEntitlementsToShow, 1);

            // An empty NotificationMessage asks for what is pending; the seeded notification's
            // NextDisplayTime is a minute in the past.
            var first = Assert.Single(Send("<HsaCommunicationMessage><NotificationMessage /></HsaCommunicationMessage>")).NotificationMessage;
            Assert.Equal(messageId, first.MessageId);
            Assert.Equal("Get Your Software!", first.Title);
            Assert.Equal("Seed App", Assert.Single(first.Notifications).AppTitle);
            // Only sending the notification leaves the to-show flag in place.
            Assert.True(_registry.SettingExists(RegistrySettings.D3HasEntitlementsToShow));

            // A fixed time with whole seconds; the ":s" sortable format (yyyy-MM-ddTHH:mm:ss)
            // round-trips it exactly, so the stored DisplayedOn can be compared with Equal.
            var displayedOn = new DateTime(2026, 1, 2, 3, 4, 5);
            var second = Assert.Single(Send($"<HsaCommunicationMessage><NotificationMessage><MessageId>{messageId}</MessageId><DisplayedOn>{displayedOn:s}</DisplayedOn></NotificationMessage></HsaCommunicationMessage>")).NotificationMessage;

            // Once the notification is reported as displayed, the reply carries no notifications
            // and an empty MessageId.
            Assert.Empty(second.Notifications);
            Assert.Equal(Guid.Empty, second.MessageId);
            Assert.Equal(displayedOn, _repository.Select<Notification>().Single().DisplayedOn);
            Assert.True(_repository.Select<ClientApplication>().Single().NotificationDisplayed);
            // Reporting the display clears the to-show flag.
            Assert.False(_registry.SettingExists(RegistrySettings.D3HasEntitlementsToShow));
        }

        [Fact]
        public void ClientAssets_AreBuiltFromTheStoredRows()
        {
            var folder = Path.Combine(Path.GetTempPath(), "HsaTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var icon = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            System.IO.File.WriteAllBytes(Path.Combine(folder, "seed-icon.png"), icon);
            try
            {
                var messageId = SeedGuidedApplication(folder);

                var reply = Assert.Single(Send("<HsaCommunicationMessage><TemplateClientAssetsMessage /></HsaCommunicationMessage>"));

                var application = Assert.Single(reply.TemplateClientAssetsMessage.ClientApplications);
                Assert.Equal(messageId, application.MessageId);
                Assert.Equal("Seed App", application.Name);
                Assert.Equal(ClientApplicationStatus.Available, application.ApplicationStatus);
                Assert.Equal(Constants.File.DefaultCirrusIcon, application.IconPath);
                var asset = Assert.Single(application.Assets);
                Assert.Equal("Icon", asset.Name);
                Assert.Equal("png", asset.FileFormat);
                // The asset travels as base64 and must decode to exactly the bytes written above.
                Assert.Equal(icon, Convert.FromBase64String(asset.AssetBase64String));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UpdateClientApp_ChangesTheStoredRow()
        {
            var messageId = SeedGuidedApplication(null);

            var replies = Send($"<HsaCommunicationMessage><UpdateClientAppMessage><MessageId>{messageId}</MessageId><ApplicationStatus>Completed</ApplicationStatus><NotificationDisplayed>true</NotificationDisplayed></UpdateClientAppMessage></HsaCommunicationMessage>");

            // An update gets no reply; the effects show only in the stored row and the NGA call
            // count.
            Assert.Empty(replies);
            var application = _repository.Select<ClientApplication>().Single();
            Assert.Equal(ClientApplicationStatus.Completed, application.ApplicationStatus);
            Assert.True(application.NotificationDisplayed);
            // Exactly one NGA notification for the update.
            Assert.Equal(1, _nga.Calls);
        }

        [Fact]
        public void Reset_ForcesTheChecks_AndDeletesTheAppData()
        {
            var messageId = SeedGuidedApplication(null);
            // Download and install rows tied to the seeded message; their "x" fields only have to
            // be filled in.
            _repository.Insert(new Download { MessageId = messageId.ToString(), LocalLocation = "x", FileName = "x", Url = "x", Status = DownloadStatus.Complete });
            _repository.Insert(new Install { MessageId = messageId.ToString(), LocalLocation = "x", Name = "Seed App", Status = InstallStatus.Installed });
            // A plugin row that the reset must keep.
            _repository.Insert(new Core.Models.Plugin { Name = "Kept", Version = "1.0" });

            var replies = Send("<HsaCommunicationMessage><ResetMessage /></HsaCommunicationMessage>");

            Assert.Empty(replies);
            // A reset runs only the Cirrus status task through the loader.
            Assert.Equal(new[] { Plugins.CirrusPluginStatusTaskName }, _loader.Tasks);
            Assert.Equal(1, _registry.GetSetting(RegistrySettings.ForceEntitlementCheck, 0));
            Assert.Equal(1, _registry.GetSetting(RegistrySettings.SWAForceEntitlementCheck, 0));
            Assert.Empty(_repository.Select<ClientApplication>());
            Assert.Empty(_repository.Select<Message>());
            Assert.Empty(_repository.Select<ManifestItem>());
            Assert.Empty(_repository.Select<ClientApplicationGuidance>());
            Assert.Empty(_repository.Select<ClientApplicationGuidanceStepGroup>());
            Assert.Empty(_repository.Select<ClientApplicationGuidanceStep>());
            Assert.Empty(_repository.Select<Notification>());
            Assert.Empty(_repository.Select<Download>());
            Assert.Empty(_repository.Select<Install>());
            // Only the plugin row survives, showing that the reset removes application data and
            // not every table.
            Assert.Single(_repository.Select<Core.Models.Plugin>());
            Assert.Equal(1, _nga.Calls);
        }

        /// <summary>
        /// The rows the guidance check stores for one application (SAPlugin's RepositoryUpdate): a guided
        /// message with its icon manifest item, the client application, its guidance and a
        /// notification.
        /// </summary>
        private Guid SeedGuidedApplication(string iconFolder)
        {
            // One fresh message id links all of the seeded rows.
            var messageId = Guid.NewGuid();
            _repository.Insert(new Message
            {
                EnvelopeId = Guid.NewGuid(),
                MessageId = messageId,
                MessageStatus = ServerMessageStatus.Pending,
                MessageName = "Seed App",
                MessageTemplate = MessageTemplate.Guided,
                ManifestItems = new List<ManifestItem> { new ManifestItem { Name = "Icon", Value = "seed-icon.png", IsDownloaded = true, LocalLocation = iconFolder } }
            });
            _repository.Insert(new ClientApplication
            {
                Name = "Seed App",
                MessageId = messageId,
                ApplicationStatus = ClientApplicationStatus.Available,
                IconPath = iconFolder == null ? null : Path.Combine(iconFolder, "missing.png"),
                IsDeleted = false
            });
            _repository.Insert(new ClientApplicationGuidance
            {
                MessageId = messageId,
                PageTitle = "Get Seed App",
                ClientApplicationGuidanceStepGroups = new List<ClientApplicationGuidanceStepGroup>
                {
                    new ClientApplicationGuidanceStepGroup
                    {
                        Description = "Group",
                        ClientApplicationGuidanceSteps = new List<ClientApplicationGuidanceStep> { new ClientApplicationGuidanceStep { Text = "Step 1" }, new ClientApplicationGuidanceStep { Text = "Step 2" } }
                    }
                }
            });
            // NextDisplayTime a minute in the past makes the notification due at once.
            _repository.Insert(new Notification { MessageId = messageId, NextDisplayTime = DateTime.Now.AddMinutes(-1), Title = "Get Your Software!", Text = "Click here to get these programs:", AppTitle = "Seed App", IsDeleted = false });
            return messageId;
        }

        /// <summary>
        /// Sends the message, then a login-details request on the same connection; the service
        /// handles messages in order, so the replies before the login details are this message's.
        /// </summary>
        private static List<HsaCommunicationMessage> Send(string message)
        {
            // Send is static and opens a new pipe connection for every message.
            var serializer = new ObjectSerializationProvider();
            var replies = new List<HsaCommunicationMessage>();
            using (var client = new PipeClient())
            {
                client.Send(message);
                // The login-details request acts as an end marker; since the service handles
                // messages in order, its reply comes after all replies to the first message.
                client.Send("<HsaCommunicationMessage><LoginUserDetails /></HsaCommunicationMessage>");
                HsaCommunicationMessage reply;
                // Each Receive waits up to 60 seconds, and the test fails if nothing arrives. The
                // loop stops at the first reply with LoginUserDetails set, and that reply is not
                // added to the list.
                while ((reply = serializer.Deserialize<HsaCommunicationMessage>(client.Receive())).LoginUserDetails == null)
                {
                    replies.Add(reply);
                }
            }

            return replies;
        }

        /// <summary>
        /// GetProperty returns null for an unknown name, so a misspelt property fails here with
        /// NullReferenceException.
        /// </summary>
        private void SetProperty(string name, object value)
        {
            typeof(Service).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_service, value);
        }

        private static void SetDependencyContainer(CompositionContainer container)
        {
            // A static property, so the target object passed to SetValue is null.
            typeof(DependencyInjector).GetProperty("CompositionContainer", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, container);
        }

        /// <summary>
        /// The client's end of the pipe, framing as HSAInterface does.
        /// </summary>
        private sealed class PipeClient : IDisposable
        {
            /// <summary>
            /// "." is the local machine; InOut lets one connection both send and receive.
            /// </summary>
            private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", HSAInterface.PipeName, PipeDirection.InOut);
            /// <summary>
            /// Filled by the reader thread and drained by Receive, so replies are kept in arrival
            /// order.
            /// </summary>
            private readonly BlockingCollection<string> _replies = new BlockingCollection<string>();

            public PipeClient()
            {
                // Waits up to 10 seconds for the server end, and throws TimeoutException if none
                // is listening.
                _pipe.Connect(10000);
                // A background thread reads frames until the pipe closes: a 4-byte length, then
                // that many bytes decoded as UTF-8. Any exception, including a close in the middle
                // of a body, silently ends the thread; being a background thread, it never keeps
                // the process alive.
                new Thread(() =>
                {
                    try
                    {
                        byte[] length;
                        while ((length = ReadExactly(4)) != null)
                        {
                            _replies.Add(Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(length, 0))));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// A frame is the 4-byte length from BitConverter followed by the UTF-8 bytes;
            /// "&lt;A/&gt;" is sent as 04 00 00 00 and then 4 bytes. Flush pushes both parts out
            /// before the next Send.
            /// </summary>
            public void Send(string message)
            {
                var data = Encoding.UTF8.GetBytes(message);
                _pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _pipe.Write(data, 0, data.Length);
                _pipe.Flush();
            }

            public string Receive()
            {
                // TryTake returns false after 60 seconds with nothing queued, which fails the test
                // with this message.
                Assert.True(_replies.TryTake(out var reply, TimeSpan.FromSeconds(60)), "no reply from the service");
                return reply;
            }

            /// <summary>
            /// Read may return fewer bytes than asked for, so this loops until count bytes are in;
            /// for example, 1 byte and then 3 for a length prefix. A read of 0 means the pipe
            /// closed, and null is returned.
            /// </summary>
            private byte[] ReadExactly(int count)
            {
                var buffer = new byte[count];
                for (var read = 0; read < count;)
                {
                    var n = _pipe.Read(buffer, read, count - read);
                    if (n == 0)
                    {
                        return null;
                    }

                    read += n;
                }

                return buffer;
            }

            /// <summary>
            /// Closing the pipe ends the reader thread's pending Read.
            /// </summary>
            public void Dispose() => _pipe.Dispose();
        }

        /// <summary>
        /// Records each requested task's full name in call order and returns PluginDoesNotExist, so
        /// no plug-in actually runs.
        /// </summary>
        private sealed class RecordingLoader : ILoader
        {
            public List<string> Tasks { get; } = new List<string>();

            public void RegisterPlugins()
            {
            }

            public RulesetResult SyncExecute(string pluginFullName, string taskFullName, PluginContext context = null)
            {
                Tasks.Add(taskFullName);
                return new RulesetResult(Outcome.PluginDoesNotExist);
            }

            public void EnablePlugin(string pluginFullName)
            {
            }

            public void DisablePlugin(string pluginFullName)
            {
            }
        }
    }
}
