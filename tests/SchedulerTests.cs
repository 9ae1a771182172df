/*
 * Tests the plugin loader and the Quartz.NET scheduler with plugins defined here, each holding one
 * task that always reports Outcome.Changed. Setup gives each test a fresh SQLite database with one
 * Application row. It then composes a Loader through MEF from a type catalog of just the loader
 * and two plugins, with the repository and logger exported as instances. One test runs a task
 * through the loader directly and checks both the outcome and the recorded run time. The other
 * disables one plugin, starts the scheduler, and waits for the remaining task's job to fire and
 * log a run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl.Matchers;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.Scheduler.QuartzNet;
using Torritix.D3.WinSvc.PluginManager;
using Xunit;
using Plugin = Torritix.D3.WinSvc.Plugins.Plugin;
using PluginTask = Torritix.D3.WinSvc.Plugins.PluginTask;

// Plugin reads its version from the file version of the assembly that derives from it.
[assembly: System.Reflection.AssemblyFileVersion("1.0.0.0")]

namespace Torritix.D3.Tests
{
    /// <summary>
    /// A minimal task whose DefaultConfiguration has an ExecutingInterval of 60 and whose run
    /// completes at once with Outcome.Changed.
    /// </summary>
    public class SchedulerTestTask : PluginTask
    {
        public SchedulerTestTask(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            DefaultConfiguration = new PluginTaskConfiguration { ExecutingInterval = 60 };
        }

        /// <summary>
        /// Completing synchronously with a fixed outcome lets the loader test assert the result
        /// exactly.
        /// </summary>
        protected override Task<RulesetResult> ExecuteTask(PluginContext context = null) => Task.FromResult(new RulesetResult(Outcome.Changed));
    }

    /// <summary>
    /// Same configuration and outcome as its base, but a different full name, so it becomes a
    /// separate task row and job name.
    /// </summary>
    public class SchedulerOtherTask : SchedulerTestTask
    {
        public SchedulerOtherTask(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger) { }
    }

    /// <summary>
    /// The Plugin export together with the importing constructor lets MEF build it, passing in the
    /// repository and logger the container holds.
    /// </summary>
    [Export(typeof(Plugin))]
    public class SchedulerTestPlugin : Plugin
    {
        [ImportingConstructor]
        public SchedulerTestPlugin(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            // Each of these plugins holds exactly one task instance.
            Tasks = new List<PluginTask> { new SchedulerTestTask(repository, logger) };
        }
    }

    [Export(typeof(Plugin))]
    public class SchedulerOtherPlugin : Plugin
    {
        [ImportingConstructor]
        public SchedulerOtherPlugin(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            Tasks = new List<PluginTask> { new SchedulerOtherTask(repository, logger) };
        }
    }

    /// <summary>A task whose name has SchedulerTestTask's name in it, and so its trigger's name too.</summary>
    public class SchedulerTestTaskLater : SchedulerTestTask
    {
        public SchedulerTestTaskLater(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger) { }
    }

    /// <summary>
    /// This plugin is not in Setup's type catalog, so the loaders built here never see it.
    /// </summary>
    [Export(typeof(Plugin))]
    public class SchedulerLaterPlugin : Plugin
    {
        [ImportingConstructor]
        public SchedulerLaterPlugin(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
            Tasks = new List<PluginTask> { new SchedulerTestTaskLater(repository, logger) };
        }
    }

    [Collection("Database")]
    public class SchedulerTests
    {
        private static (ClientDataSQLiteRepository, ILoader, IWin32Logging) Setup()
        {
            var repository = new ClientDataSQLiteRepository("SchedulerTests" + Guid.NewGuid().ToString("N"));
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            repository.Insert(new Application { Name = "Test", Version = "1.0.0.0", UILauncherCount = 3, ClientConfiguration = new ClientConfiguration() });

            var logger = new Win32Logging();
            // The TypeCatalog limits composition to these three types, so the loader knows only
            // these two plugins.
            var container = new CompositionContainer(new TypeCatalog(typeof(Loader), typeof(SchedulerTestPlugin), typeof(SchedulerOtherPlugin)));
            // The repository is exported as this instance, so the plugins write to the same
            // database the test reads from.
            container.ComposeExportedValue<IClientDataRepository>(repository);
            container.ComposeExportedValue<IWin32Logging>(logger);
            return (repository, container.GetExportedValue<ILoader>(), logger);
        }

        [Fact]
        public async Task Loader_RunsRegisteredTask_AndSkipsUnknownPlugin()
        {
            var (repository, loader, _) = Setup();

            // Plugins and tasks are addressed by their types' full names. An unknown pair returns
            // an outcome and does not throw.
            var result = loader.SyncExecute(typeof(SchedulerTestPlugin).FullName, typeof(SchedulerTestTask).FullName);
            var missing = loader.SyncExecute("No.Such.Plugin", "No.Such.Task");

            Assert.Equal(Outcome.Changed, result.Outcome);
            Assert.Equal(Outcome.PluginDoesNotExist, missing.Outcome);
            // The task row is named by the task type's full name. A LastRunTime within the last
            // five minutes, compared in UTC, shows the loader recorded this run.
            var row = (await repository.SelectAsync<Core.Models.PluginTask>()).Single(t => t.Name == typeof(SchedulerTestTask).FullName);
            Assert.True(row.LastRunTime > DateTime.UtcNow.AddMinutes(-5));
            await repository.DeleteDatabase();
        }

        [Fact]
        public async Task Scheduler_CreatesAJobPerEnabledTask_AndRunsIt()
        {
            var (repository, loader, logger) = Setup();
            // Disabled before the scheduler starts, so the job list below can show that only tasks
            // of enabled plugins get a job.
            loader.DisablePlugin(typeof(SchedulerOtherPlugin).FullName);

            var scheduler = new QuartzNetScheduler(loader, repository, logger);
            await scheduler.Start(true);
            try
            {
                // The jobs are read through Quartz's default scheduler. Their names are the task's
                // full name plus "Job", in the group Converter.TaskGroupName.
                var quartz = await Quartz.Impl.StdSchedulerFactory.GetDefaultScheduler();
                var jobs = (await quartz.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(Converter.TaskGroupName))).Select(k => k.Name).ToList();
                Assert.True(quartz.IsStarted);
                Assert.Contains(typeof(SchedulerTestTask).FullName + "Job", jobs);
                Assert.DoesNotContain(typeof(SchedulerOtherTask).FullName + "Job", jobs);

                // The task has never run, so its job fires at once and logs the run.
                for (var i = 0; i < 100 && !(await repository.SelectAsync<PluginLog>()).Any(); i++)
                    await Task.Delay(100);
                Assert.True((await repository.SelectAsync<PluginLog>()).Single().IsSuccess);
            }
            finally
            {
                // The scheduler is shut down before the database it writes to is deleted, and this
                // happens even when an assertion fails.
                scheduler.OnShutdown();
                await repository.DeleteDatabase();
            }
        }
    }
}
