/*
 * Runs the telemetry plugin and the Pla SDK against a local StandInServer on a free port, in three
 * main scenarios. The first is a real-time event with the device profile merged in. The second is
 * events queued on disk while nothing listens, sent later by the batch job. The third is a
 * listener answering 407 that leads the client to arm its restart job. Each test points the
 * plugin's Properties.Settings at that port and a fresh Platinum folder, makes its own database
 * and data folder, and restarts the per-process SDK client. The finally block quits the client and
 * removes what the test created. Two short tests cover header lookup and an empty message.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using BackendServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.TelemetryPlugin;
using Torritix.Pla.P1.Common;
using Xunit;

namespace Torritix.D3.Tests
{
    using Platinum = Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Platinum;

    /// <summary>
    /// The telemetry plug-in and the Pla SDK against the back-end stand-in: the device
    /// profile comes from the WMI stand-in, the files are protected by Mono's ProtectedData.
    /// </summary>
    [Collection("Database")]
    public class TelemetryTests
    {
        /// <summary>
        /// The same key goes into settings.json, into the plugin settings and into the queue-file
        /// filter. The profile folder is also named after it.
        /// </summary>
        private const string ApiKey = "telemetry-test-api-key";
        private const string SecretKey = "telemetry-test-secret-key";

        private static string CreateDataFolder()
        {
            // The server later receives this folder and reads telemetry/settings.json from it.
            var folder = Path.Combine(Path.GetTempPath(), "TelemetryTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "telemetry"));
            // The anonymous object's ApiKey and SecretKey members take both the names and the
            // values of the constants above.
            File.WriteAllText(Path.Combine(folder, "telemetry", "settings.json"), JsonConvert.SerializeObject(new
            {
                ApiKey,
                SecretKey,
                EventHubName = "telemetry",
                EventHubKeyName = "SendRule",
                EventHubKey = "telemetry-test-hub-key",
                ProtocolOrder = "HTTPS",
                TokenLifetimeMinutes = 60
            }));
            return folder;
        }

        /// <summary>
        /// Points the plug-in's Properties.Settings at the stand-in on the port and at a fresh
        /// Platinum folder; returns that folder.
        /// </summary>
        private static string SetSettings(int port)
        {
            // Properties.Settings is reached by reflection from the plugin's assembly. Its Default
            // instance is written through the ApplicationSettingsBase indexer, which changes the
            // values in memory for this process, so each test sets them again.
            var settings = (ApplicationSettingsBase)typeof(TelemetryPlugin).Assembly
                .GetType("Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Properties.Settings")
                .GetProperty("Default").GetValue(null);
            // The trailing slash matters because later paths append to this string directly, as
            // the profile path below does with the user name.
            var folder = Path.Combine(Path.GetTempPath(), "TelemetryTestsPlatinum" + Guid.NewGuid().ToString("N")) + "/";
            settings["ProdPlaWebSvcEndPoint"] = $"http://127.0.0.1:{port}/";
            settings["ProdPlaWebSvcApiKey"] = ApiKey;
            settings["ProdPlaWebSvcSecretKey"] = SecretKey;
            settings["PlatinumFolderPath"] = folder;
            return folder;
        }

        private static ClientDataSQLiteRepository CreateDatabase()
        {
            var repository = new ClientDataSQLiteRepository("TelemetryTests" + Guid.NewGuid().ToString("N"));
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            repository.Insert(new Application { Name = "Torritix Digital Delivery", Version = "1.0.0.0", InstallDate = DateTime.Now, ClientConfiguration = new ClientConfiguration() });
            return repository;
        }

        /// <summary>
        /// The SDK's client is one per process: a Platinum made with the current settings restarts
        /// it, so that whatever an earlier test left is replaced by a client with this test's
        /// settings.
        /// </summary>
        private static Platinum RestartClient(IClientDataRepository repository, IWin32Logging logger)
        {
            var platinum = new Platinum(repository, logger);
            // ReStartPlatinum is called on a Platinum made after SetSettings, so the new client
            // uses this test's port and folder.
            platinum.ReStartPlatinum();
            Assert.NotNull(platinum.Client);
            return platinum;
        }

        private static ILoader CreateLoader(IClientDataRepository repository, IWin32Logging logger)
        {
            var container = new CompositionContainer(new TypeCatalog(typeof(Loader), typeof(TelemetryPlugin)));
            container.ComposeExportedValue(repository);
            container.ComposeExportedValue(logger);
            return container.GetExportedValue<ILoader>();
        }

        /// <summary>As Service.OnSendEventToTelemetry sends a WinSvc event.</summary>
        private static void SendEvent(ILoader loader, string eventName, string version)
        {
            // The event name travels as WinSvcEventName. ClientId and Version end up in the
            // event's EV object, where the first test checks them.
            loader.SyncExecute(typeof(TelemetryPlugin).FullName, typeof(TelemetryPluginTask).FullName, new PluginContext
            {
                Parameters =
                {
                    { "WinSvcEventName", eventName },
                    { "ClientId", "5b1c3c39-3f3e-4c35-9d8c-0d2a8a7f4e11" },
                    { "Version", version }
                }
            });
        }

        private static async Task<JObject> WaitForEvent(string baseUrl, string eventName, int seconds)
        {
            using (var http = new HttpClient())
            {
                // Polls four times a second, so seconds * 4 tries at 250 ms cover about that many
                // seconds. Each poll fetches every event the server has received and looks for the
                // first whose ET equals the name.
                for (var i = 0; i < seconds * 4; i++)
                {
                    var events = JArray.Parse(await http.GetStringAsync(baseUrl + "telemetry/events"));
                    var found = events.Cast<JObject>().FirstOrDefault(e => e.Value<string>("ET") == eventName);
                    if (found != null)
                    {
                        return found;
                    }
                    await Task.Delay(250);
                }
            }
            // Returns null once the time is up, and the callers then fail a NotNull assertion.
            return null;
        }

        /// <summary>
        /// Counts queued event files: every .txt under the folder except the one named after
        /// ApiKey. A folder that does not exist yet counts as none, so polling can start before
        /// anything has been written.
        /// </summary>
        private static string[] QueuedFiles(string platinumFolder) =>
            Directory.Exists(platinumFolder)
                ? Directory.GetFiles(platinumFolder, "*.txt", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f) != ApiKey + ".txt")
                    .ToArray()
                : new string[0];

        [Fact]
        public async Task EventGivenToTheTelemetryTask_ReachesTheStandIn_WithTheDeviceProfileMergedIn()
        {
            // The port is chosen first and written into the settings before any client or server
            // reads them.
            var port = TestSupport.FreePort();
            var platinumFolder = SetSettings(port);
            var logger = new Win32Logging();
            var repository = CreateDatabase();
            var data = CreateDataFolder();
            Platinum platinum = null;
            try
            {
                using (var server = new StandInServer(port, data, TextWriter.Null))
                {
                    server.Start();
                    // The client is restarted only after the server listens, so the first send can
                    // go out in real time.
                    platinum = RestartClient(repository, logger);

                    SendEvent(CreateLoader(repository, logger), "TelemetryTestEvent", "1.2.3.4");

                    var received = await WaitForEvent(server.BaseUrl, "TelemetryTestEvent", 30);
                    Assert.NotNull(received);
                    // Mode under _Received tells how the event arrived. Here it must be RealTime,
                    // while the second test expects Batch.
                    Assert.Equal("RealTime", received["_Received"].Value<string>("Mode"));

                    // The event and its values.
                    Assert.True(Guid.TryParse(received.Value<string>("EUID"), out _));
                    Assert.Equal("1.2.3.4", received["EV"].Value<string>("Version"));
                    Assert.Equal("5b1c3c39-3f3e-4c35-9d8c-0d2a8a7f4e11", received["EV"].Value<string>("ClientId"));

                    // The device profile (from wmi.xml through the WMI stand-in) and the application profile.
                    Assert.Equal("7TQK2M3", received.Value<string>("SN"));
                    Assert.Equal("7TQK2M3", received.Value<string>("ST"));
                    Assert.Equal("Torritix Inc.", received.Value<string>("MFR"));
                    Assert.Equal("XPS 13 9310", received.Value<string>("PN"));
                    Assert.Equal("10.0.22631", received.Value<string>("OSVer"));
                    Assert.Equal("101", received.Value<string>("OSSku"));
                    Assert.Equal("244", received.Value<string>("GeoId"));
                    Assert.Equal(ApiKey, received.Value<string>("AppKey"));
                    Assert.Equal("1.0.0.0", received.Value<string>("AppVersion"));
                    // DAID must parse as a Guid and also differ from Guid.Empty.
                    Assert.True(Guid.TryParse(received.Value<string>("DAID"), out var daid) && daid != Guid.Empty);

                    // The profile is kept on disk, protected (not readable as plain XML).
                    var profile = Path.Combine(platinumFolder + Environment.UserName + "/", ApiKey, "profile.xml");
                    Assert.True(File.Exists(profile));
                    Assert.DoesNotContain("7TQK2M3", File.ReadAllText(profile));

                    // A parameter with a null value goes out empty, in a WinSvc as in a UWP event.
                    foreach (var nameKey in new[] { "WinSvcEventName", "UWPEventName" })
                    {
                        // A new loader is built for each event name, and Reason is passed as null.
                        CreateLoader(repository, logger).SyncExecute(typeof(TelemetryPlugin).FullName, typeof(TelemetryPluginTask).FullName,
                            new PluginContext { Parameters = { { nameKey, "NullValueIn" + nameKey }, { "Reason", null } } });
                        // The ?. turns an event that never arrived into null, which then fails
                        // Equal against the empty string.
                        Assert.Equal("", (await WaitForEvent(server.BaseUrl, "NullValueIn" + nameKey, 30))?["EV"].Value<string>("Reason"));
                    }

                    // After Quit, a heartbeat goes out through a new client, not the disposed one.
                    var disposed = platinum.Client;
                    platinum.Quit();
                    platinum.HeartBeat();
                    Assert.NotSame(disposed, platinum.Client);
                    Assert.NotNull(await WaitForEvent(server.BaseUrl, "HB", 30));
                }
            }
            finally
            {
                // Quit runs even after a failed assertion, before the folders it may still write
                // to are deleted.
                platinum?.Quit();
                await repository.DeleteDatabase();
                Directory.Delete(data, true);
                Directory.Delete(platinumFolder, true);
            }
        }

        [Fact]
        public async Task EventSentWhileTheStandInIsDown_IsQueuedOnDisk_AndSentByTheBatchJobOnceItIsUp()
        {
            var port = TestSupport.FreePort();
            var platinumFolder = SetSettings(port);
            var logger = new Win32Logging();
            var repository = CreateDatabase();
            // These options are changed later in the test, so their two timings are saved here and
            // restored in finally.
            var options = PlatinumBatchOptions.GetInstance(new PlatinumBatchOptions());
            var (delayedStart, threshold) = (options.DelayedStartInSeconds, options.SendThresholdInSeconds);
            var data = CreateDataFolder();
            Platinum platinum = null;
            try
            {
                platinum = RestartClient(repository, logger);

                // Nothing listens on the port: the send fails and the event is queued.
                var loader = CreateLoader(repository, logger);
                SendEvent(loader, "QueuedWhileDown", "2.0.0.0");
                string[] queued = null;
                // Polls up to 120 times at 250 ms, about 30 seconds, until the failed send leaves
                // one queued file. The event name must not be readable in that file.
                for (var i = 0; i < 120 && (queued = QueuedFiles(platinumFolder)).Length == 0; i++)
                {
                    await Task.Delay(250);
                }
                Assert.Single(queued);
                Assert.DoesNotContain("QueuedWhileDown", File.ReadAllText(queued[0]));

                // Five more of about 60 kB each: together more than one batch (256000 bytes) holds.
                for (var i = 0; i < 5; i++)
                {
                    // Each Version of 60000 characters makes one event of about 60 kB. Five of
                    // them come to about 300000 bytes, so clearing the queue takes more than one
                    // batch.
                    SendEvent(loader, "BatchFull" + i, new string('7', 60000));
                }
                // Waits for all six files, the first one plus five, before any server listens on
                // the port.
                for (var i = 0; i < 120 && QueuedFiles(platinumFolder).Length < 6; i++)
                {
                    await Task.Delay(250);
                }

                using (var server = new StandInServer(port, data, TextWriter.Null))
                {
                    server.Start();

                    // The batch job: its first run comes once the delayed start has passed, and it
                    // goes on while files are queued.
                    options.DelayedStartInSeconds = 1;
                    options.SendThresholdInSeconds = 0;
                    // ScheduleStart is called only after the server listens and the timings are
                    // shortened, so the first batch run comes about a second later.
                    platinum.Client.ScheduleStart();

                    var received = await WaitForEvent(server.BaseUrl, "QueuedWhileDown", 60);
                    Assert.NotNull(received);
                    // Mode here must be Batch, and the profile values must still be merged into an
                    // event sent from the queue.
                    Assert.Equal("Batch", received["_Received"].Value<string>("Mode"));
                    Assert.Equal("2.0.0.0", received["EV"].Value<string>("Version"));
                    Assert.Equal("7TQK2M3", received.Value<string>("SN"));
                    for (var i = 0; i < 5; i++)
                    {
                        Assert.NotNull(await WaitForEvent(server.BaseUrl, "BatchFull" + i, 60));
                    }

                    // Polls up to 40 times at 250 ms, about ten seconds, for the folder to empty,
                    // showing that each file is removed once it has been sent.
                    for (var i = 0; i < 40 && QueuedFiles(platinumFolder).Length > 0; i++)
                    {
                        await Task.Delay(250);
                    }
                    Assert.Empty(QueuedFiles(platinumFolder));
                }
            }
            finally
            {
                (options.DelayedStartInSeconds, options.SendThresholdInSeconds) = (delayedStart, threshold);
                platinum?.Quit();
                await repository.DeleteDatabase();
                Directory.Delete(data, true);
                Directory.Delete(platinumFolder, true);
            }
        }

        [Fact]
        public void PlaHttpHelper_ReadsHeadersWhoseNamesArriveInAnotherCase()
        {
            var request = new HttpRequestMessage();
            // The header names are added in lower case, so each helper has to find its header
            // whatever the case of its name.
            request.Headers.Add("platinumauthorizationkey", ApiKey);
            request.Headers.Add("platinumhmac", "signature");

            Assert.Equal(ApiKey, PlaHttpHelper.HeaderApiKey(request.Headers));
            Assert.Equal("signature", PlaHttpHelper.HeaderHmac(request.Headers));
        }

        [Fact]
        public void MessageTransformer_GivesAnEmptyObjectForNoFields()
        {
            // An empty JSON object gives no fields, and turning no fields back into a message must
            // give an empty object.
            var fields = MessageTransformer.EventValueToFields("{}");

            Assert.Empty(JObject.Parse(MessageTransformer.FieldsToMessage(fields)));
        }

        [Fact]
        public async Task ProxyErrors_RestartTheScheduledClientWithItsSchedule_ThenArmTheDelayedRestart()
        {
            var port = TestSupport.FreePort();
            var platinumFolder = SetSettings(port);
            var logger = new Win32Logging();
            var repository = CreateDatabase();
            // The delay is shortened below, so its value is saved here and restored in finally.
            var options = PlatinumBatchOptions.GetInstance(new PlatinumBatchOptions());
            var delayedStart = options.DelayedStartInSeconds;
            // This factory is used only to look up the SDK's schedulers by name.
            var schedulers = new StdSchedulerFactory();
            // In front of the back end, a proxy that asks for credentials: each call gets a 407.
            var proxy = new HttpListener();
            proxy.Prefixes.Add($"http://127.0.0.1:{port}/");
            proxy.Start();
            // On a pool thread, every request is answered with status 407 and closed, for as long
            // as the listener is listening.
            _ = Task.Run(() =>
            {
                while (proxy.IsListening)
                {
                    var context = proxy.GetContext();
                    context.Response.StatusCode = 407;
                    context.Response.Close();
                }
            });
            Platinum platinum = null;
            IScheduler restartScheduler = null;
            try
            {
                options.DelayedStartInSeconds = 1;
                // A client made with the current settings is started and quit at once, so the one
                // made next starts from this test's settings.
                RestartClient(repository, logger).Quit();
                // As PlatinumFactory makes it: the client runs its schedule (started once the delay
                // has passed).
                platinum = new Platinum(repository, logger, true);
                // Polls up to 40 times, about ten seconds, for the SDK's named scheduler to exist
                // and start. The ?. covers a scheduler that does not exist yet, and != true treats
                // that null as not started.
                for (var i = 0; i < 40 && (await schedulers.GetScheduler("TorritixPlatinumScheduler"))?.IsStarted != true; i++)
                {
                    await Task.Delay(250);
                }

                // The real-time send fails and is queued; the client is rebuilt and runs its
                // schedule again, whose batch job then fails too and arms the restart job.
                platinum.LogEvent("ThroughAProxy");
                // Polls about ten seconds for the reset scheduler to appear, fetching it again
                // after each wait.
                for (var i = 0; i < 40 && restartScheduler == null; i++)
                {
                    await Task.Delay(250);
                    restartScheduler = await schedulers.GetScheduler("D3PlatinumResetScheduler");
                }
                Assert.NotNull(restartScheduler);
                // The restartplatinumjob job in the plajobs group must exist, which shows the
                // restart was armed.
                Assert.True(await restartScheduler.CheckExists(new JobKey("restartplatinumjob", "plajobs")));
            }
            finally
            {
                options.DelayedStartInSeconds = delayedStart;
                // A null here means the wait above ran out, so there is nothing to shut down.
                if (restartScheduler != null)
                    await restartScheduler.Shutdown();
                platinum?.Quit();
                // Closing the listener stops the 407 loop before the database and folder are
                // removed.
                proxy.Close();
                await repository.DeleteDatabase();
                Directory.Delete(platinumFolder, true);
            }
        }
    }
}
