using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BackendServer;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Core.ServerValidation;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.CustomDbReaders;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.SAPlugin;
using Xunit;

namespace Torritix.D3.Tests
{
    /// <summary>
    /// The SA plug-in run as the service runs it (Loader.SyncExecute) against the guidance
    /// stand-in. The plug-in reaches the stand-in through the code's own debug settings:
    /// Debug_UseSWAServerEnv=LocalMock (the code's local mock base, 127.0.0.1:4010) and
    /// Debug_DisableCertValidation=1 (the stand-in is plain HTTP). The machine is one just out of
    /// OOBE (EndTimeStamp ten minutes ago), as the plug-in only asks for guidance in the 14 days
    /// after set-up. Every registry value the test writes is put back afterwards.
    /// </summary>
    [Collection("Database")]
    public class GuidanceTests
    {
        /// <summary>The port of GuidanceConstants.SWABaseUrlLocalMock.</summary>
        private const int Port = 4010;

        /// <summary>
        /// Registry path holding the OOBE EndTimeStamp value; only that one value under it is
        /// written by PrepareMachine and saved by the snapshot.
        /// </summary>
        private const string OobeStats = @"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats";
        /// <summary>
        /// HKLM subkey built from the product constants, where PrepareMachine writes the debug
        /// settings and from which the registry flags checked after a run are read.
        /// </summary>
        private static readonly string SettingsKey = @"SOFTWARE\" + Constants.File.ManufacturerName + @"\" + Constants.File.AppName;

        /// <summary>
        /// The six values under SettingsKey that the tests write, delete or expect a run to change;
        /// each test's RegistrySnapshot saves exactly these plus EndTimeStamp, so a value added
        /// here is also restored.
        /// </summary>
        private static readonly string[] SettingNames =
        {
            "Debug_UseSWAServerEnv",
            Constants.RegistrySettings.DisableCertValidation,
            Constants.RegistrySettings.SWAGuidanceCheckComplete,
            Constants.RegistrySettings.SWAForceEntitlementCheck,
            Constants.RegistrySettings.D3HasEntitlements,
            Constants.RegistrySettings.D3HasEntitlementsToShow
        };

        /// <summary>
        /// The settings a tester sets to point the plug-in at the stand-in, no check done yet, and
        /// the OOBE end time as Windows keeps it (a SYSTEMTIME in UTC) for a machine set up ten
        /// minutes ago.
        /// </summary>
        private static void PrepareMachine()
        {
            // CreateSubKey opens the key writable, or creates it if it is absent; writing under
            // HKLM needs an elevated process.
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue("Debug_UseSWAServerEnv", "LocalMock", RegistryValueKind.String);
                key.SetValue(Constants.RegistrySettings.DisableCertValidation, 1, RegistryValueKind.DWord);
                // DeleteValue with false does not throw when the value is absent; removing the
                // completion and force flags starts every test from a machine with no check done.
                key.DeleteValue(Constants.RegistrySettings.SWAGuidanceCheckComplete, false);
                key.DeleteValue(Constants.RegistrySettings.SWAForceEntitlementCheck, false);
            }

            // Ten minutes back keeps the machine inside the plug-in's 14-day window after set-up.
            var t = DateTime.UtcNow.AddMinutes(-10);
            // SYSTEMTIME is eight 16-bit fields in this order: year, month, day of week, day,
            // hour, minute, second, milliseconds. Each field is cast to short and turned into 2
            // bytes, giving 16 bytes; month 3 becomes 03 00 on a little-endian machine. DayOfWeek
            // counts Sunday as 0, which matches the SYSTEMTIME day-of-week field.
            var systemTime = new[] { t.Year, t.Month, (int)t.DayOfWeek, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond }
                .SelectMany(v => BitConverter.GetBytes((short)v)).ToArray();
            using (var key = Registry.LocalMachine.CreateSubKey(OobeStats))
            {
                // Stored as REG_BINARY, the kind the OOBE value has.
                key.SetValue("EndTimeStamp", systemTime, RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// A data folder for the stand-in: the code's Basic credential, this machine's service tag
        /// with two guidance entries (ready after completeAfterSeconds) and their icons.
        /// </summary>
        private static string CreateDataFolder(string serviceTag, int completeAfterSeconds)
        {
            // A GUID in "N" form (32 hex digits, no hyphens) makes the folder name unique per
            // call, so repeated or overlapping runs never share data.
            var folder = Path.Combine(Path.GetTempPath(), "GuidanceTests" + Guid.NewGuid().ToString("N"));
            var icons = Path.Combine(folder, "guidance", "icons");
            Directory.CreateDirectory(icons);
            foreach (var icon in new[] { "photo-studio.png", "office-suite.png" })
            {
                // Icons come from the test output folder; File.Copy throws if one is missing
                // there. The first test later compares the downloaded icon byte for byte with this
                // copy.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "guidance", "icons", icon), Path.Combine(icons, icon));
            }

            // The anonymous object serialises to an object with UserName and Password properties.
            File.WriteAllText(Path.Combine(folder, "guidance", "settings.json"), JsonConvert.SerializeObject(new { UserName = "<USERNAME>", Password = "<PASSWORD>" }));
            // A dictionary keyed by the service tag, so the JSON property name is the tag itself.
            // CompleteAfterSeconds is 0 in the first test, meaning ready at once, and 6 in the
            // second.
            File.WriteAllText(Path.Combine(folder, "guidance", "servicetags.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                [serviceTag] = new
                {
                    CompleteAfterSeconds = completeAfterSeconds,
                    Guidance = new object[]
                    {
                        new
                        {
                            // The first entry's goToUrl is a file: target with a {ProgramFiles}
                            // placeholder, which the reader later turns into "OpenLocally" plus a
                            // real path. The second entry keeps an https link. entitlementId is a
                            // fresh GUID on every call.
                            sku = "A1234567", entitlementId = Guid.NewGuid().ToString(), name = "Photo Studio", icon = "photo-studio.png",
                            goToUrl = @"file:{ProgramFiles}\Photo Studio\PhotoStudio.exe", header = "Your Photo Studio is ready", subHeader = "Get started in three steps",
                            stepGroups = new[]
                            {
                                new { title = "Open it", steps = new[] { "Open the Start menu.", "Select Photo Studio." } },
                                new { title = "Activate it", steps = new[] { "Sign in with the account you bought it with." } }
                            }
                        },
                        new
                        {
                            sku = "B7654321", entitlementId = Guid.NewGuid().ToString(), name = "Office Suite", icon = "office-suite.png",
                            goToUrl = "https://office.example/setup", header = "Set up Office Suite", subHeader = "Redeem your licence",
                            stepGroups = new[] { new { title = "Redeem", steps = new[] { "Open the set-up page.", "Enter the key from your order.", "Install the apps." } } }
                        }
                    }
                }
            }));
            // The caller owns the folder and deletes it recursively in its finally block.
            return folder;
        }

        /// <summary>
        /// The repository keeps the database name in a static (Repository.SQLite): the injector's repository is
        /// made first, so the test database made after it is the one every repository opens.
        /// </summary>
        private static ClientDataSQLiteRepository CreateDatabase()
        {
            // The returned repository is discarded; the call is made only so that it happens
            // before the test database below is created.
            DependencyInjector.GetDependency<IClientDataRepository>();
            // A unique name gives each test its own database file, which DeleteDatabase removes
            // afterwards.
            var repository = new ClientDataSQLiteRepository("GuidanceTests" + Guid.NewGuid().ToString("N"));
            // The database must exist before its tables can be created, so these two calls keep
            // this order.
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            // Seeds one Application row, with a default-constructed ClientConfiguration, before
            // the plug-in runs.
            repository.Insert(new Application { Name = "Torritix Digital Delivery", Version = "1.0.0.0", InstallDate = DateTime.Now, ClientConfiguration = new ClientConfiguration() });
            return repository;
        }

        /// <summary>
        /// The loader over the SA plug-in, with the service's own helpers (the Core exports of
        /// DependencyInjector: registry, network, service tag, server validator).
        /// </summary>
        private static ILoader CreateLoader(IClientDataRepository repository, IWin32Logging logger)
        {
            // The catalog offers the loader, the event sender and the NGA notification types, plus
            // every export in the SA plug-in assembly. ILoader's imports are met from these and
            // the values composed below.
            var catalog = new AggregateCatalog(
                new TypeCatalog(typeof(Loader), typeof(PlatinumEventSender), typeof(NGAPluginNotification)),
                new AssemblyCatalog(typeof(SAPlugin).Assembly));
            var container = new CompositionContainer(catalog);
            // ComposeExportedValue takes its contract from the argument's compile-time type, so
            // the parameters typed as IClientDataRepository and IWin32Logging register under those
            // interfaces.
            container.ComposeExportedValue(repository);
            container.ComposeExportedValue(logger);
            // These are the injector's own instances, so a registry read through
            // DependencyInjector after the run sees the same helper the plug-in used.
            container.ComposeExportedValue(DependencyInjector.GetDependency<IRegistryHelper>());
            container.ComposeExportedValue(DependencyInjector.GetDependency<INetworkInterfaceWrapper>());
            container.ComposeExportedValue(DependencyInjector.GetDependency<IServiceTagHelper>());
            container.ComposeExportedValue(DependencyInjector.GetDependency<IServerValidator>());
            // GetExportedValue throws unless exactly one ILoader export can be composed.
            return container.GetExportedValue<ILoader>();
        }

        /// <summary>
        /// Runs the task synchronously by the full type names of the plug-in and task; the returned
        /// RulesetResult's Outcome is what the tests assert on.
        /// </summary>
        private static RulesetResult RunGuidanceTask(ILoader loader) =>
            loader.SyncExecute(typeof(SAPlugin).FullName, typeof(SAPluginTask).FullName);

        /// <summary>
        /// Called before a run, so the byte comparison sees a freshly downloaded icon, and again in
        /// finally, so no icon is left in the downloads folder.
        /// </summary>
        private static void DeleteIcons()
        {
            foreach (var icon in new[] { "photo-studio.png", "office-suite.png" })
            {
                var path = Path.Combine(Constants.File.DownloadsPath, icon);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// With CompleteAfterSeconds 0, a single run gets both entries and should store everything.
        /// </summary>
        [Fact]
        public async Task GuidanceRun_StoresTheStandInsGuidance_AsAppsWithStepsAndNotifications()
        {
            var serviceTag = ServiceTagHelper.GetServiceTag();
            var data = CreateDataFolder(serviceTag, 0);
            var log = new StringWriter();
            var repository = CreateDatabase();
            var logger = DependencyInjector.GetDependency<IWin32Logging>();
            // The snapshot sits outside try, so the finally cleanup runs first and the registry is
            // restored last, even when an assertion fails.
            using (new RegistrySnapshot(SettingNames.Select(n => (SettingsKey, n)).Append((OobeStats, "EndTimeStamp"))))
            {
                try
                {
                    PrepareMachine();
                    DeleteIcons();
                    // The log is read only after the using block, once the server has been
                    // disposed and can add no more lines.
                    using (var server = new StandInServer(Port, data, log))
                    {
                        server.Start();

                        var result = RunGuidanceTask(CreateLoader(repository, logger));

                        Assert.Equal(Outcome.Pass, result.Outcome);
                    }

                    var received = log.ToString();
                    // The expected locale is the current culture's name, for example "en-US".
                    Assert.Contains($"request-guidance for {serviceTag}, locale {System.Globalization.CultureInfo.CurrentCulture.Name}: created (201)", received);
                    Assert.Contains($"get-requested-guidance for {serviceTag}: 2 (200): Photo Studio, Office Suite", received);
                    Assert.Contains("/softwareassistant/icons/photo-studio.png: 99 bytes", received);

                    // An app, a message, a guidance page with its steps and a notification per entry.
                    var apps = (await repository.SelectAsync<ClientApplication>()).ToList();
                    // Names are sorted so the check does not depend on the order the rows come
                    // back in.
                    Assert.Equal(new[] { "Office Suite", "Photo Studio" }, apps.Select(a => a.Name).OrderBy(n => n));
                    var photo = apps.Single(a => a.Name == "Photo Studio");
                    Assert.Equal(ClientApplicationStatus.Available, photo.ApplicationStatus);
                    Assert.Equal(@"file:{ProgramFiles}\Photo Studio\PhotoStudio.exe", photo.InstallerName);
                    // The icon is saved under DownloadsPath with its original file name.
                    Assert.Equal(Path.Combine(Constants.File.DownloadsPath, "photo-studio.png"), photo.IconPath);
                    Assert.Equal(
                        File.ReadAllBytes(Path.Combine(data, "guidance", "icons", "photo-studio.png")),
                        File.ReadAllBytes(photo.IconPath));

                    // SelectIncludesAsync loads each message's ManifestItems; Single throws if the
                    // application's MessageId matches no message or more than one.
                    var message = (await repository.SelectIncludesAsync<Message>(m => m.ManifestItems)).Single(m => m.MessageId == photo.MessageId);
                    Assert.Equal(MessageTemplate.Guided, message.MessageTemplate);
                    Assert.Equal(MessageTemplate.Guidance, message.MessageTemplate);
                    Assert.Equal(ServerMessageStatus.Pending, message.MessageStatus);
                    // The one manifest item's value is the icon file name, not its path.
                    Assert.Equal("photo-studio.png", message.ManifestItems.Single().Value);

                    var notification = (await repository.SelectAsync<Notification>()).Single(n => n.MessageId == photo.MessageId);
                    Assert.Equal("Photo Studio", notification.AppTitle);
                    Assert.Equal(photo.IconPath, notification.Icon);
                    // One notification per entry: two in all.
                    Assert.Equal(2, (await repository.SelectAsync<Notification>()).Count());

                    // The client channel's guidance answer, read from what was stored.
                    var reader = new GuidanceReader(repository);
                    // The reader builds its answer only from the rows stored by the run.
                    var guidance = reader.GetGuidanceForMessageId(photo.MessageId);
                    Assert.Equal("Photo Studio", guidance.AppTitle);
                    Assert.Equal(photo.IconPath, guidance.AppIcon);
                    // A file: target is reported as "OpenLocally"; the actual path comes from
                    // GetGuidanceTargetApplicationForMessageId below.
                    Assert.Equal("OpenLocally", guidance.LinkUrl);
                    Assert.Equal("Your Photo Studio is ready", guidance.PageTitle);
                    Assert.Equal("Get started in three steps", guidance.StepsListTitle);
                    Assert.Equal(new[] { "Open it", "Activate it" }, guidance.StepGroups.Select(g => g.Description));
                    Assert.Equal(new[] { "Open the Start menu.", "Select Photo Studio." }, guidance.StepGroups[0].Steps.Select(s => s.Text));
                    // {ProgramFiles} is replaced by the Program Files folder, and the rest is
                    // checked with forward slashes in place of the stored backslashes.
                    Assert.Equal(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "/Photo Studio/PhotoStudio.exe",
                        reader.GetGuidanceTargetApplicationForMessageId(photo.MessageId, logger));

                    var office = reader.GetGuidanceForMessageId(apps.Single(a => a.Name == "Office Suite").MessageId);
                    // An https goToUrl is passed through unchanged as the link.
                    Assert.Equal("https://office.example/setup", office.LinkUrl);
                    Assert.Equal(new[] { "Open the set-up page.", "Enter the key from your order.", "Install the apps." }, office.StepGroups.Single().Steps.Select(s => s.Text));

                    // The check is marked done and the client is told there is something to show.
                    var registry = DependencyInjector.GetDependency<IRegistryHelper>();
                    // GetSetting's second argument is the default, so an absent value reads as 0.
                    Assert.Equal(1, registry.GetSetting(Constants.RegistrySettings.SWAGuidanceCheckComplete, 0));
                    Assert.Equal(1, registry.GetSetting(Constants.RegistrySettings.D3HasEntitlements, 0));
                }
                finally
                {
                    DeleteIcons();
                    await repository.DeleteDatabase();
                    Directory.Delete(data, true);
                }
            }
        }

        [Fact]
        public async Task GuidanceRun_WhileTheRequestIsNotComplete_StoresNothing_AndTheNextRunGetsIt()
        {
            var serviceTag = ServiceTagHelper.GetServiceTag();
            const int completeAfterSeconds = 6;
            var data = CreateDataFolder(serviceTag, completeAfterSeconds);
            var log = new StringWriter();
            var repository = CreateDatabase();
            var logger = DependencyInjector.GetDependency<IWin32Logging>();
            var registry = DependencyInjector.GetDependency<IRegistryHelper>();
            using (new RegistrySnapshot(SettingNames.Select(n => (SettingsKey, n)).Append((OobeStats, "EndTimeStamp"))))
            {
                try
                {
                    PrepareMachine();
                    DeleteIcons();
                    // The server writes through a synchronized wrapper because this thread reads
                    // the log while the first run is in progress on another thread.
                    using (var server = new StandInServer(Port, data, TextWriter.Synchronized(log)))
                    {
                        server.Start();
                        var loader = CreateLoader(repository, logger);
                        // The wait before the retry is measured from this moment.
                        var started = DateTime.UtcNow;

                        // The request is made (201) and read back a second later: not complete (417).
                        // A run in that second finds the poll in progress and does not poll.
                        var first = Task.Run(() => RunGuidanceTask(loader));
                        // Polls every 50 ms for at most 200 tries (about 10 seconds) until the
                        // request has been created, so the second run starts while the first is
                        // still waiting on its read-back. If the line never appears, the loop just
                        // ends.
                        for (var i = 0; i < 200 && !log.ToString().Contains("created (201)"); i++)
                            await Task.Delay(50);
                        // Runs on this thread while the first run is still active; it is expected
                        // to return PluginDidntRun.
                        var skipped = RunGuidanceTask(loader);
                        // Awaits the first run only after the second has returned, so the two
                        // overlap.
                        Assert.Equal(Outcome.Fail, (await first).Outcome);
                        Assert.Contains($"get-requested-guidance for {serviceTag}: not complete (417)", log.ToString());
                        Assert.Empty(await repository.SelectAsync<ClientApplication>());
                        Assert.Empty(await repository.SelectAsync<Message>());
                        Assert.Empty(await repository.SelectAsync<Notification>());
                        // The completion flag is still absent (read as 0), which is what lets the
                        // later run ask again.
                        Assert.Equal(0, registry.GetSetting(Constants.RegistrySettings.SWAGuidanceCheckComplete, 0));
                        Assert.Equal(Outcome.PluginDidntRun, skipped.Outcome);

                        // The check was not marked done, so the next run asks again: the request
                        // exists (409, taken as done) and its guidance is now there.
                        var wait = started.AddSeconds(completeAfterSeconds) - DateTime.UtcNow;
                        if (wait > TimeSpan.Zero)
                            await Task.Delay(wait);
                        // Uses the same loader as the first two runs.
                        Assert.Equal(Outcome.Pass, RunGuidanceTask(loader).Outcome);
                    }

                    var received = log.ToString();
                    Assert.Contains($"request-guidance for {serviceTag}, locale {System.Globalization.CultureInfo.CurrentCulture.Name}: exists (409)", received);
                    Assert.Contains($"get-requested-guidance for {serviceTag}: 2 (200)", received);
                    // Exactly two applications and two notifications: the retry stores each entry
                    // once.
                    Assert.Equal(2, (await repository.SelectAsync<ClientApplication>()).Count());
                    Assert.Equal(2, (await repository.SelectAsync<Notification>()).Count());
                    Assert.Equal(1, registry.GetSetting(Constants.RegistrySettings.SWAGuidanceCheckComplete, 0));
                }
                finally
                {
                    DeleteIcons();
                    await repository.DeleteDatabase();
                    Directory.Delete(data, true);
                }
            }
        }
    }
}
