/*
 * Runs the service's scheduled jobs end to end, each test against its own SQLite database and the
 * process's Quartz scheduler. A test calls CreateDatabase, then StartScheduler with a loader that
 * CreateLoader composes over only the plug-ins the test names. It then fires a job by key, or
 * waits for one fired at start, and polls the database or the scheduler through WaitFor until the
 * job's effect shows. In finally it calls StopScheduler before deleting the database, because a
 * job still running would otherwise reopen a database that is gone. The repository's database name
 * and Converter's scheduler are statics shared across tests, so the tests sit in the "Database"
 * xUnit collection, whose tests xUnit does not run in parallel with one another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using BackendServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Torritix.D3.Core;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.Scheduler.QuartzNet;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.GarbageCollectionPlugin;
using Torritix.D3.WinSvc.Plugins.HeartBeatPlugin;
using Torritix.D3.WinSvc.Plugins.NotificationPlugin;
using Torritix.D3.WinSvc.Plugins.TelemetryPlugin;
using Windows.Management.Deployment;
using Xunit;

namespace Torritix.D3.Tests
{
    using Platinum = Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Platinum;

    /// <summary>
    /// The scheduler's jobs run by Quartz as the service runs them: QuartzNetScheduler builds the
    /// schedule from the registered plug-ins, and the fixed jobs take their repository, loader and
    /// logger from DependencyInjector. Converter reads no setting for the fixed jobs' start offsets
    /// (15, 30, 45 and 60 minutes), so those jobs are fired now through Quartz by their job key.
    /// </summary>
    [Collection("Database")]
    public class JobTests
    {
        /// <summary>
        /// The Quartz group of every job and trigger key built here; a task's trigger is named by
        /// its task type's full name plus "Trigger" in this group.
        /// </summary>
        private const string GroupName = Converter.TaskGroupName;

        /// <summary>
        /// The injector's loader that has already registered its plug-ins into a scratch database.
        /// It is compared by reference, so the scratch registration runs once per loader instance
        /// and again if DependencyInjector ever hands out another one.
        /// </summary>
        private static ILoader _preparedLoader;

        /// <summary>
        /// Builds a fresh database and inserts the single Application row the jobs read;
        /// uiLauncherCount sets how many UI launches that row already counts.
        /// </summary>
        private static ClientDataSQLiteRepository NewDatabase(string name, int uiLauncherCount)
        {
            // The "N" format gives the GUID's 32 hex digits without hyphens, so each call gets a
            // database name of its own.
            var repository = new ClientDataSQLiteRepository(name + Guid.NewGuid().ToString("N"));
            // The database and its tables must exist before the Insert below can write the row.
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            repository.Insert(new Application { Name = "Torritix Digital Delivery", Version = "1.0.0.0", InstallDate = DateTime.Now, UILauncherCount = uiLauncherCount, ClientConfiguration = new ClientConfiguration() });
            return repository;
        }

        /// <summary>
        /// The repository keeps the database name in a static (Repository.SQLite): the injector's repository is
        /// made first, so the test database made after it is the one every repository opens. The
        /// injector's loader registers every plug-in beside the tests on its first use, into the
        /// database open then: a scratch one, so that a test's database holds only the plug-ins
        /// the test names.
        /// </summary>
        private static (ClientDataSQLiteRepository, IWin32Logging) CreateDatabase(int uiLauncherCount = 3)
        {
            // The result is discarded: the call only makes the injector create its repository now,
            // before the test database, so that the static name it sets is overwritten by the test
            // database's name rather than the other way round.
            DependencyInjector.GetDependency<IClientDataRepository>();
            var loader = DependencyInjector.GetDependency<ILoader>();
            // True on the first call, or whenever the injector returns a loader other than the one
            // already prepared.
            if (loader != _preparedLoader)
            {
                // The scratch database is open while RegisterPlugins writes its plug-in rows, so
                // those rows never reach a test's own database.
                var scratch = NewDatabase("JobTestsScratch", 3);
                loader.RegisterPlugins();
                // Wait blocks because this helper is synchronous; the scratch database is gone
                // before the test database is made.
                scratch.DeleteDatabase().Wait();
                _preparedLoader = loader;
            }
            // The test database is made last, so it holds the static name that every repository
            // opens from here on.
            return (NewDatabase("JobTests", uiLauncherCount), DependencyInjector.GetDependency<IWin32Logging>());
        }

        /// <summary>The loader the service's scheduler gets, over the given plug-ins only.</summary>
        private static ILoader CreateLoader(IClientDataRepository repository, IWin32Logging logger, params Type[] plugins)
        {
            // Loader and PlatinumEventSender are always in the catalog, and the plug-ins passed in
            // are the only others, so the loader finds no plug-in the test did not name.
            var container = new CompositionContainer(new TypeCatalog(new[] { typeof(Loader), typeof(PlatinumEventSender) }.Concat(plugins)));
            // The export's contract comes from the parameter's static type, IClientDataRepository,
            // which is what the loader imports.
            container.ComposeExportedValue(repository);
            container.ComposeExportedValue(logger);
            // MEF builds the Loader with the repository and logger exported above;
            // GetExportedValue throws unless exactly one ILoader export exists.
            return container.GetExportedValue<ILoader>();
        }

        /// <summary>
        /// Starts the schedule as Service does (register the plug-ins, build the jobs, start Quartz).
        /// Converter keeps the process's Quartz scheduler in a static; an earlier test that shut it
        /// down leaves a dead one, which is replaced by a fresh default scheduler first.
        /// </summary>
        private static async Task<IScheduler> StartScheduler(ILoader loader, IClientDataRepository repository, IWin32Logging logger)
        {
            // Reads Converter's private static field by name through reflection; if that field is
            // renamed, GetField returns null and the next line throws.
            var field = typeof(Converter).GetField("Scheduler", BindingFlags.NonPublic | BindingFlags.Static);
            // A Quartz scheduler that has been shut down cannot be started again, so a fresh
            // default scheduler is put in its place.
            if (((IScheduler)field.GetValue(null)).IsShutdown)
                field.SetValue(null, await StdSchedulerFactory.GetDefaultScheduler());

            // Registers the plug-ins, builds the jobs and starts Quartz on whatever scheduler the
            // field now holds.
            await new QuartzNetScheduler(loader, repository, logger).Start(true);
            // Read after Start, so the caller gets the scheduler the jobs were actually scheduled
            // on.
            return (IScheduler)field.GetValue(null);
        }

        /// <summary>
        /// Clears the schedule and waits for the jobs still running (a task fired at start, say),
        /// so that none of them opens the test's database again after the test has deleted it.
        /// </summary>
        private static async Task StopScheduler(IScheduler quartz)
        {
            // Clear removes every job and trigger first, so nothing is fired or rescheduled while
            // the running jobs finish.
            await quartz.Clear();
            // Standby stops firing without shutting the scheduler down, so the next test's
            // StartScheduler can keep using it.
            await quartz.Standby();
            // Waits up to 60 s; WaitFor returns rather than throws if jobs are still running then,
            // so the caller goes on to delete the database regardless.
            await WaitFor(() => quartz.GetCurrentlyExecutingJobs(), jobs => jobs.Count == 0, 60);
        }

        /// <summary>
        /// Stores a server message with its fields as message sync does, in a status the job takes
        /// (message sync itself stores NotInstalled, Downloaded, RulesCheckFailed or Expired).
        /// </summary>
        private static async Task<Message> StoreMessage(IClientDataRepository repository, MessageTemplate template, ServerMessageStatus status, params NeonField[] fields)
        {
            // Each call gets fresh envelope and message ids; the template's name doubles as the
            // message name, and the fields become its Properties.
            var message = new Message
            {
                EnvelopeId = Guid.NewGuid(),
                MessageId = Guid.NewGuid(),
                MessageName = template.ToString(),
                MessageTemplate = template,
                MessageStatus = status,
                Properties = fields.ToList()
            };
            await repository.InsertAsync(message);
            // The inserted message is returned so a test can find its stored row again by Id once
            // the job has processed it.
            return message;
        }

        /// <summary>
        /// Calls the probe once, then again every 100 ms until done holds or seconds * 10 retries
        /// have passed. With the default of 30 that is at most 300 delays, about 30 s plus probe
        /// time. The last value is returned whether or not done held, so the caller's assertion
        /// reports the failure.
        /// </summary>
        private static async Task<T> WaitFor<T>(Func<Task<T>> probe, Func<T, bool> done, int seconds = 30)
        {
            var value = await probe();
            for (var i = 0; i < seconds * 10 && !done(value); i++)
            {
                await Task.Delay(100);
                value = await probe();
            }
            return value;
        }

        [Fact]
        public async Task UpdateSchedulerJob_AppliesAStoredIntervalMessage_ToTheTasksTrigger()
        {
            var (repository, logger) = CreateDatabase();
            var quartz = await StartScheduler(CreateLoader(repository, logger, typeof(GarbageCollectionPlugin)), repository, logger);
            try
            {
                var taskName = typeof(GarbageCollectionPluginRepositoryCleanupTask).FullName;
                var triggerKey = new TriggerKey(taskName + "Trigger", GroupName);
                // Before any message arrives, the clean-up task's trigger repeats every 3 days.
                Assert.Equal(TimeSpan.FromDays(3), ((ISimpleTrigger)await quartz.GetTrigger(triggerKey)).RepeatInterval);

                // The plug-in row was written by registration inside StartScheduler; its name and
                // version are copied into the message so the job matches this plug-in.
                var plugin = (await repository.SelectAsync<Plugin>()).Single(p => p.Name == typeof(GarbageCollectionPlugin).FullName);
                // Queued is a status the job picks up; the value 60 is checked below as minutes.
                var message = await StoreMessage(repository, MessageTemplate.UpdatePluginTaskJobScheduler, ServerMessageStatus.Queued,
                    new NeonField("PluginName", plugin.Name, "String"),
                    new NeonField("PluginVersion", plugin.Version, "String"),
                    new NeonField("PluginTaskName", taskName, "String"),
                    new NeonField("ExecutionInterval", "60", "Number"));

                // Fires the job now by its key instead of waiting for its start offset; TriggerJob
                // returns before the job has run, hence the polling below.
                await quartz.TriggerJob(new JobKey("UpdateSchedulerJob", GroupName));

                var trigger = await WaitFor(async () => (ISimpleTrigger)await quartz.GetTrigger(triggerKey), t => t.RepeatInterval == TimeSpan.FromMinutes(60));
                Assert.Equal(TimeSpan.FromMinutes(60), trigger.RepeatInterval);
                // The new cadence starts one new interval from now.
                Assert.InRange(trigger.StartTimeUtc, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(61));

                // The change is also stored: the task's configuration row now holds the interval
                // 60.
                var task = (await repository.SelectAsync<Core.Models.PluginTask>()).Single(t => t.Name == taskName);
                Assert.Equal(60, (await repository.SelectAsync<PluginTaskConfiguration>()).Single(c => c.Id == task.ConfigurationId).ExecutingInterval);

                // On success the job closes the message as ErrorCorrected, names itself in
                // ProcessedBy and stamps the resolution time.
                var stored = (await repository.SelectAsync<Message>()).Single(m => m.Id == message.Id);
                Assert.Equal(ServerMessageStatus.ErrorCorrected, stored.MessageStatus);
                Assert.Equal("UpdateSchedulerJob - ProcessMessages", stored.ProcessedBy);
                Assert.EndsWith("Plugin Task config updated.", stored.MessageLog);
                Assert.True(stored.ResolvedDateTimeUTC > DateTime.UtcNow.AddMinutes(-5));
            }
            finally
            {
                // The scheduler is stopped before the database is deleted, so no job can reopen
                // it.
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task UpdatePluginInformationJob_DisablesAPluginFromAStoredMessage_AndUpdateSchedulerJobThenUnschedulesItsTask()
        {
            var (repository, logger) = CreateDatabase();
            var quartz = await StartScheduler(CreateLoader(repository, logger, typeof(GarbageCollectionPlugin)), repository, logger);
            try
            {
                var triggerKey = new TriggerKey(typeof(GarbageCollectionPluginRepositoryCleanupTask).FullName + "Trigger", GroupName);
                // The enabled plug-in's clean-up task starts on the schedule.
                Assert.NotNull(await quartz.GetTrigger(triggerKey));

                var plugin = (await repository.SelectAsync<Plugin>()).Single(p => p.Name == typeof(GarbageCollectionPlugin).FullName);
                Assert.Equal(PluginState.Enabled, plugin.PluginState);
                // A Plugin message carrying this plug-in's name and version, a new display name,
                // and its enable flag set to false.
                var message = await StoreMessage(repository, MessageTemplate.Plugin, ServerMessageStatus.New,
                    new NeonField(Constants.MessageSync.PluginNameAttributeKey, plugin.Name, "String"),
                    new NeonField(Constants.MessageSync.PluginVersionAttributeKey, plugin.Version, "String"),
                    new NeonField(Constants.MessageSync.PluginDisplayNameAttributeKey, "Clean-up", "String"),
                    new NeonField(Constants.MessageSync.PluginEnableAttributeKey, "false", "Boolean"));

                await quartz.TriggerJob(new JobKey("UpdatePluginInformationJob", GroupName));

                // Polls until the job has moved the message out of New, then checks that it
                // succeeded.
                var stored = await WaitFor(async () => (await repository.SelectAsync<Message>()).Single(m => m.Id == message.Id), m => m.MessageStatus != ServerMessageStatus.New);
                Assert.Equal(ServerMessageStatus.ErrorCorrected, stored.MessageStatus);
                plugin = (await repository.SelectAsync<Plugin>()).Single(p => p.Id == plugin.Id);
                Assert.Equal(PluginState.Disabled, plugin.PluginState);
                Assert.Equal("Clean-up", plugin.DisplayName);

                // The next scheduler update takes the disabled plug-in's task off the schedule.
                await quartz.TriggerJob(new JobKey("UpdateSchedulerJob", GroupName));
                // GetTrigger returns null once the trigger is unscheduled; WaitFor polls until
                // that happens.
                Assert.Null(await WaitFor(() => quartz.GetTrigger(triggerKey), t => t == null));
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task GarbageCollectionTask_RemovesTheOldestErrorAndPluginLogRows()
        {
            var (repository, logger) = CreateDatabase();
            var now = DateTime.UtcNow;
            // 105 errors, 0 to 104 minutes old; keeping the newest 100 removes the 5 aged 100 to
            // 104 minutes.
            for (var i = 0; i < 105; i++)
                await repository.InsertAsync(new Error { Type = "Test Error", Message = "Error " + i, UpdateDate = now.AddMinutes(-i) });
            // 103 log rows, 0 to 102 minutes old; keeping the newest 100 removes the 3 aged 100 to
            // 102 minutes.
            for (var i = 0; i < 103; i++)
                await repository.InsertAsync(new PluginLog { PluginTaskName = "Earlier task", StartDate = now.AddMinutes(-i), UpdateDate = now.AddMinutes(-i), IsSuccess = true });

            // The clean-up task has never run, so its job fires as soon as the schedule starts.
            var quartz = await StartScheduler(CreateLoader(repository, logger, typeof(GarbageCollectionPlugin)), repository, logger);
            try
            {
                var taskName = typeof(GarbageCollectionPluginRepositoryCleanupTask).FullName;
                // The job's own log row appears only when the run ends, so waiting for it means
                // the clean-up has finished.
                var logs = await WaitFor(async () => (await repository.SelectAsync<PluginLog>()).ToList(), l => l.Any(p => p.PluginTaskName == taskName));

                // The job's own log row of the run, and the newest 100 of the earlier ones.
                Assert.True(logs.Single(p => p.PluginTaskName == taskName).IsSuccess);
                // Before this run, 103 rows were written by the loop above; 100 remain after it.
                var earlierLogs = logs.Where(p => p.PluginTaskName == "Earlier task").ToList();
                Assert.Equal(100, earlierLogs.Count);
                // The 100 kept rows are 0 to 99 minutes old, so each is strictly later than now
                // minus 100 minutes.
                Assert.True(earlierLogs.All(p => p.UpdateDate > now.AddMinutes(-100)));

                var errors = (await repository.SelectAsync<Error>()).ToList();
                Assert.Equal(100, errors.Count);
                // The same cut applied to errors: 105 become 100, all newer than 100 minutes.
                Assert.True(errors.All(e => e.UpdateDate > now.AddMinutes(-100)));
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task NotificationTask_HasNoTrigger_AndRunThroughTheLoader_SoftDeletesDisplayedNotifications()
        {
            var (repository, logger) = CreateDatabase();
            // Displayed an hour ago, so the task should soft-delete it.
            await repository.InsertAsync(new Notification { MessageId = Guid.NewGuid(), Title = "Shown", DisplayedOn = DateTime.UtcNow.AddHours(-1) });
            // Never displayed (no DisplayedOn), so the task must leave it.
            await repository.InsertAsync(new Notification { MessageId = Guid.NewGuid(), Title = "Not shown yet" });
            var loader = CreateLoader(repository, logger, typeof(NotificationPlugin));
            var quartz = await StartScheduler(loader, repository, logger);
            try
            {
                // The task has no interval: the schedule leaves it out, and only a caller of the
                // loader runs it.
                Assert.Null(await quartz.GetTrigger(new TriggerKey(typeof(NotificationPluginTask).FullName + "Trigger", GroupName)));

                // SyncExecute runs the task at once by its plug-in's and its own full names, as a
                // caller outside the schedule would.
                var result = loader.SyncExecute(typeof(NotificationPlugin).FullName, typeof(NotificationPluginTask).FullName);

                Assert.True(result.Passed);
                var notifications = (await repository.SelectAsync<Notification>()).ToList();
                Assert.True(notifications.Single(n => n.Title == "Shown").IsDeleted);
                Assert.NotNull(notifications.Single(n => n.Title == "Shown").DeleteDate);
                // NotEqual(true, …) passes for any value other than true.
                Assert.NotEqual(true, notifications.Single(n => n.Title == "Not shown yet").IsDeleted);
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task HeartBeatTask_SendsItsEvent_ThroughTheTelemetryPluginToTheStandIn()
        {
            // The same keys go into the server's settings file and the plug-in's settings, so the
            // requests the client signs are the ones the server accepts.
            const string apiKey = "jobs-test-api-key";
            const string secretKey = "jobs-test-secret-key";
            // A unique folder per run, so parallel or earlier runs leave no events behind.
            var dataFolder = Path.Combine(Path.GetTempPath(), "JobTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "telemetry"));
            File.WriteAllText(Path.Combine(dataFolder, "telemetry", "settings.json"), JsonConvert.SerializeObject(new
            {
                ApiKey = apiKey,
                SecretKey = secretKey,
                EventHubName = "telemetry",
                EventHubKeyName = "SendRule",
                EventHubKey = "jobs-test-hub-key",
                ProtocolOrder = "HTTPS",
                TokenLifetimeMinutes = 60
            }));

            // The telemetry plug-in's settings, pointed at the stand-in.
            var port = TestSupport.FreePort();
            // Reaches the plug-in assembly's Settings.Default through reflection; it is a static
            // instance, so the values set below hold in memory for the rest of the process.
            var settings = (ApplicationSettingsBase)typeof(TelemetryPlugin).Assembly
                .GetType("Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Properties.Settings")
                .GetProperty("Default").GetValue(null);
            settings["ProdPlaWebSvcEndPoint"] = $"http://127.0.0.1:{port}/";
            settings["ProdPlaWebSvcApiKey"] = apiKey;
            settings["ProdPlaWebSvcSecretKey"] = secretKey;
            // A unique folder with a trailing slash for the Platinum client's files.
            settings["PlatinumFolderPath"] = Path.Combine(Path.GetTempPath(), "JobTestsPlatinum" + Guid.NewGuid().ToString("N")) + "/";

            var (repository, logger) = CreateDatabase();
            // Both start as null so that finally undoes only what was actually set up.
            Platinum platinum = null;
            IScheduler quartz = null;
            try
            {
                // Disposing the server at the end of this block happens before finally stops the
                // scheduler.
                using (var server = new StandInServer(port, dataFolder, TextWriter.Null))
                {
                    server.Start();
                    // The SDK's client is one per process: restart it with these settings.
                    platinum = new Platinum(repository, logger);
                    platinum.ReStartPlatinum();

                    // The heartbeat task has never run, so its job fires as soon as the schedule
                    // starts; it sends through the real PlatinumEventSender and Loader.
                    quartz = await StartScheduler(CreateLoader(repository, logger, typeof(HeartBeatPlugin), typeof(TelemetryPlugin)), repository, logger);

                    JObject heartBeat = null;
                    using (var http = new HttpClient())
                    {
                        // Up to 120 polls 250 ms apart, about 30 s, for an event whose "ET" value
                        // is "HB".
                        for (var i = 0; i < 120 && heartBeat == null; i++)
                        {
                            await Task.Delay(250);
                            heartBeat = JArray.Parse(await http.GetStringAsync(server.BaseUrl + "telemetry/events"))
                                .Cast<JObject>().FirstOrDefault(e => e.Value<string>("ET") == "HB");
                        }
                    }
                    Assert.NotNull(heartBeat);
                    // The server records how it received the event under "_Received".
                    Assert.Equal("RealTime", heartBeat["_Received"].Value<string>("Mode"));

                    var taskName = typeof(HeartBeatPluginTask).FullName;
                    // The heartbeat task's log row shows its run finished and was counted a
                    // success.
                    var log = (await WaitFor(async () => (await repository.SelectAsync<PluginLog>()).ToList(), l => l.Any(p => p.PluginTaskName == taskName))).Single(p => p.PluginTaskName == taskName);
                    Assert.True(log.IsSuccess);
                    // The telemetry task has no interval: it runs only when an event is sent.
                    Assert.Null(await quartz.GetTrigger(new TriggerKey(typeof(TelemetryPluginTask).FullName + "Trigger", GroupName)));
                }
            }
            finally
            {
                // quartz is still null if setup failed before the schedule started.
                if (quartz != null)
                    await StopScheduler(quartz);
                platinum?.Quit();
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task UILauncherJob_WithTheUiPackageInstalled_DoesNotLaunch_AndStopsItsRuns()
        {
            // The package manager's list (stubs/Windows.Management.Deployment) names the UI package.
            File.WriteAllText(PackageManager.InstalledPackagesFile, Constants.Uwp.UIPACKAGENAME + "=1.2.3.0\n");
            // A count of 0 means no launch has happened yet.
            var (repository, logger) = CreateDatabase(uiLauncherCount: 0);
            // No plug-ins are named: UILauncherJob is one of the fixed jobs and needs none.
            var quartz = await StartScheduler(CreateLoader(repository, logger), repository, logger);
            try
            {
                await quartz.TriggerJob(new JobKey("UILauncherJob", GroupName));

                // A launch would count 1; the installed UI pins the count at 3, which ends the job's runs.
                var application = await WaitFor(async () => (await repository.SelectAsync<Application>()).Single(), a => a.UILauncherCount != 0);
                Assert.Equal(3, application.UILauncherCount);
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
                // Removing the list leaves the UI uninstalled for later tests.
                File.Delete(PackageManager.InstalledPackagesFile);
            }
        }

        [Fact]
        public async Task UILauncherJob_RunsTheLauncherAsTheUser_CreateShortcutToastDeleteShortcut()
        {
            // The UI launcher's stand-in (stubs/UILauncher) beside the service records each start
            // in its log beside it.
            var launcher = Path.Combine(Path.GetDirectoryName(typeof(UILauncherJob).Assembly.Location), Constants.Uwp.UILauncherCommand);
            var calls = Path.ChangeExtension(launcher, ".log");
            // Clears calls from earlier runs so only this run's three lines are read.
            File.Delete(calls);

            var (repository, logger) = CreateDatabase(uiLauncherCount: 0);
            var quartz = await StartScheduler(CreateLoader(repository, logger), repository, logger);
            try
            {
                // Launch count 0: three launches in all, three days apart.
                var trigger = (ISimpleTrigger)await quartz.GetTrigger(new TriggerKey("UILauncherJobTrigger", GroupName));
                // A simple trigger's RepeatCount excludes the first firing, so 2 repeats give the
                // three launches.
                Assert.Equal(2, trigger.RepeatCount);
                Assert.Equal(TimeSpan.FromDays(3), trigger.RepeatInterval);

                await quartz.TriggerJob(new JobKey("UILauncherJob", GroupName));

                // The job waits 20 s after the shortcut and 10 s after the toast.
                var lines = await WaitFor(() => Task.FromResult(File.Exists(calls) ? File.ReadAllLines(calls) : new string[0]), l => l.Length >= 3, 60);
                // The second space-separated word on each line is the argument the launcher was
                // called with.
                Assert.Equal(new[] { "createshortcut", "toast", "deleteshortcut" }, lines.Select(l => l.Split(' ')[1]));

                // One launch counted, starting from 0.
                Assert.Equal(1, (await repository.SelectAsync<Application>()).Single().UILauncherCount);
                var batchFile = Path.Combine(Constants.File.ProgramDataResourcesPath, Constants.File.ManualInstallBatchFileName);
                // The batch file written for a manual start runs the launcher with the toast
                // argument.
                Assert.Equal(launcher + " toast", File.ReadAllText(batchFile).Trim());
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
                // Removes the call log so a later run starts empty.
                File.Delete(calls);
            }
        }

        [Fact]
        public async Task UpdateSchedulerJob_ClosesAMessageForATaskWithoutConfiguration_AsError()
        {
            var (repository, logger) = CreateDatabase();
            var quartz = await StartScheduler(CreateLoader(repository, logger, typeof(GarbageCollectionPlugin)), repository, logger);
            try
            {
                var plugin = (await repository.SelectAsync<Plugin>()).Single(p => p.Name == typeof(GarbageCollectionPlugin).FullName);
                // The task's first run (at start) saves its row; its configuration is taken away after it.
                await WaitFor(async () => (await repository.SelectAsync<PluginLog>()).ToList(), l => l.Any());
                var task = (await repository.SelectAsync<Core.Models.PluginTask>()).Single(t => t.PluginTaskRefId == plugin.Id);
                // Points the task at configuration id -1, which the test relies on no
                // configuration row having.
                task.ConfigurationId = -1;
                await repository.UpdateAsync(task);
                var message = await StoreMessage(repository, MessageTemplate.UpdatePluginTaskJobScheduler, ServerMessageStatus.Queued,
                    new NeonField("PluginName", plugin.Name, "String"),
                    new NeonField("PluginVersion", plugin.Version, "String"),
                    new NeonField("PluginTaskName", task.Name, "String"),
                    new NeonField("ExecutionInterval", "60", "Number"));

                await quartz.TriggerJob(new JobKey("UpdateSchedulerJob", GroupName));

                // Polls until the job has moved the message out of Queued.
                var stored = await WaitFor(async () => (await repository.SelectAsync<Message>()).Single(m => m.Id == message.Id), m => m.MessageStatus != ServerMessageStatus.Queued);
                Assert.Equal(ServerMessageStatus.Error, stored.MessageStatus);
                // A failed update closes the message as Error, with the failure at the end of its
                // log.
                Assert.EndsWith("Plugin Task config update failed.", stored.MessageLog);
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task UpdateSchedulerJob_UnschedulesADisabledTask_WhoseNameIsPartOfAnotherTasksTriggerName()
        {
            var (repository, logger) = CreateDatabase();
            // Two plug-ins whose task full names differ only by a suffix, so one task's name is
            // contained in the other's trigger name.
            var loader = CreateLoader(repository, logger, typeof(SchedulerTestPlugin), typeof(SchedulerLaterPlugin));
            var quartz = await StartScheduler(loader, repository, logger);
            try
            {
                var triggerKey = new TriggerKey(typeof(SchedulerTestTask).FullName + "Trigger", GroupName);
                var laterTriggerKey = new TriggerKey(typeof(SchedulerTestTaskLater).FullName + "Trigger", GroupName);
                Assert.NotNull(await quartz.GetTrigger(triggerKey));
                // Disables the plug-in through the loader directly, not through a message.
                loader.DisablePlugin(typeof(SchedulerTestPlugin).FullName);

                await quartz.TriggerJob(new JobKey("UpdateSchedulerJob", GroupName));

                Assert.Null(await WaitFor(() => quartz.GetTrigger(triggerKey), t => t == null));
                // The trigger whose name merely contains the disabled task's name stays scheduled.
                Assert.NotNull(await quartz.GetTrigger(laterTriggerKey));
            }
            finally
            {
                await StopScheduler(quartz);
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task Register_OfAChangedPluginVersion_TakesATaskWithoutDefaultConfiguration_AndNoTasks()
        {
            var (repository, logger) = CreateDatabase();
            try
            {
                // Register is called directly, with no scheduler involved.
                var plugin = new GarbageCollectionPlugin(repository, logger);
                Assert.True(await plugin.Register());
                // The task row saved by the first registration, along with its configuration id.
                var task = (await repository.SelectAsync<Core.Models.PluginTask>()).Single(t => t.Name == typeof(GarbageCollectionPluginRepositoryCleanupTask).FullName);
                async Task StoreAnOlderVersion()
                {
                    var row = (await repository.SelectAsync<Plugin>()).Single(p => p.Name == plugin.Name);
                    row.Version = "0.9.0.0";
                    await repository.UpdateAsync(row);
                }

                // The new version's task has no default configuration: the stored one stays.
                await StoreAnOlderVersion();
                // The task now has no default configuration to replace the stored one with.
                plugin.Tasks.Single().DefaultConfiguration = null;
                Assert.True(await plugin.Register());
                Assert.Equal(task.ConfigurationId, (await repository.SelectAsync<Core.Models.PluginTask>()).Single(t => t.Id == task.Id).ConfigurationId);

                // The new version has no tasks: the stored task goes.
                await StoreAnOlderVersion();
                // With no tasks at all, the update removes the stored task row.
                plugin.Tasks = null;
                Assert.True(await plugin.Register());
                // The stored version is updated to the plug-in's own version even in this case.
                Assert.Equal(plugin.Version, (await repository.SelectAsync<Plugin>()).Single(p => p.Name == plugin.Name).Version);
                Assert.DoesNotContain(await repository.SelectAsync<Core.Models.PluginTask>(), t => t.Id == task.Id);
            }
            finally
            {
                await repository.DeleteDatabase();
            }
        }
    }
}
