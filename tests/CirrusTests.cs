using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BackendServer;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin;
using Xunit;

namespace Torritix.D3.Tests
{
    /// <summary>
    /// The Cirrus plug-in's tasks run through the loader against the back-end stand-in, which the
    /// test starts on a free port and names in the registry setting Debug_UseTestServerServices.
    /// </summary>
    [Collection("Database")]
    public class CirrusTests
    {
        private static readonly string ServiceTag = ServiceTagHelper.GetServiceTag();

        /// <summary>
        /// The stand-in's data: three entitlements of this device (the third without a package, so
        /// the client's Validate drops it), the pending downloads of the first two with their files
        /// and icons, and the app config.
        /// </summary>
        private static string CreateDataFolder()
        {
            // fulfillment/files holds the downloadable files and the icon, and
            // fulfillment/appconfig.json holds the config whose SlowPollingFrequencyMin of 4320 is
            // later expected as the task's interval.
            var folder = Path.Combine(Path.GetTempPath(), "CirrusTests" + Guid.NewGuid().ToString("N"));
            var files = Path.Combine(folder, "fulfillment", "files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "Editor.msi"), "editor installer");
            File.WriteAllText(Path.Combine(files, "Game.exe"), "game installer");
            File.WriteAllBytes(Path.Combine(files, "editor.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            File.WriteAllText(Path.Combine(folder, "fulfillment", "appconfig.json"), "{\"SlowPollingFrequencyMin\": 4320}");

            // Each entitlement's key is KEY- plus its id, so entitlement 11 is expected back with
            // LicenseKey KEY-11; every entitlement starts as Downloading.
            object Entitlement(int id, long packageId, string name) => new { ID = id, PackageID = packageId, Name = name, Type = "software", Key = "KEY-" + id, DownloadStatus = "Downloading" };
            object Instruction(string type, string value) => new { InstructionType = type, InstructionValue = value };

            File.WriteAllText(Path.Combine(folder, "fulfillment", "devices.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                [ServiceTag] = new
                {
                    Entitlements = new[] { Entitlement(11, 511, "Editor"), Entitlement(12, 512, "Game"), Entitlement(13, 0, "Broken") },
                    PendingDownloads = new[]
                    {
                        new
                        {
                            // PackageID ties a pending download to an entitlement: 511 to
                            // entitlement 11 (Editor) and 512 to entitlement 12 (Game);
                            // entitlement 13 has no download.
                            DigitalDownloadID = 711, PackageID = 511, TorritixDescription = "Editor", IconURL = "editor.png",
                            DownloadLocations = new[] { "Editor.msi" }, Category = "Application",
                            InstallInstructions = new[] { Instruction("InstallPackageCommand", "Editor.msi"), Instruction("SilentParameters", "/qn") }
                        },
                        new
                        {
                            DigitalDownloadID = 712, PackageID = 512, TorritixDescription = "Game", IconURL = (string)null,
                            DownloadLocations = new[] { "Game.exe" }, Category = "Executable",
                            InstallInstructions = new[] { Instruction("InstallPackageCommand", "Game.exe"), Instruction("SilentParameters", "/S") }
                        }
                    }
                }
            }));
            return folder;
        }

        private static ClientDataSQLiteRepository CreateDatabase()
        {
            // Each test gets a database under a unique name, which it deletes again in its
            // finally.
            var repository = new ClientDataSQLiteRepository("CirrusTests" + Guid.NewGuid().ToString("N"));
            repository.CreateDatabaseIfNotExist();
            repository.InitializeDatabaseTables();
            repository.Insert(new Application
            {
                Name = "Torritix Digital Delivery",
                Version = "1.0.0.0",
                InstallDate = DateTime.Now,
                ClientConfiguration = new ClientConfiguration { FirstRunDate = DateTime.UtcNow, SharedSecret = string.Empty, DeviceIdentifier = Guid.NewGuid(), DataCenterId = 1 }
            });
            return repository;
        }

        private static ILoader CreateLoader(IClientDataRepository repository, IRegistryHelper registry, INGAPluginNotification nga)
        {
            // The catalog holds only Loader and CirrusPlugin, so every other import they need must
            // come from the exported values below, or GetExportedValue fails with a composition
            // error.
            var container = new CompositionContainer(new TypeCatalog(typeof(Loader), typeof(CirrusPlugin)));
            container.ComposeExportedValue<IClientDataRepository>(repository);
            container.ComposeExportedValue<IWin32Logging>(new Win32Logging());
            container.ComposeExportedValue<IRegistryHelper>(registry);
            container.ComposeExportedValue<IPlatinumEventSender>(new RecordingPlatinumEventSender());
            container.ComposeExportedValue<INGAPluginNotification>(nga);
            return container.GetExportedValue<ILoader>();
        }

        private static readonly string KeyPath = @"SOFTWARE\" + Constants.File.ManufacturerName + @"\" + Constants.File.AppName;

        /// <summary>
        /// Runs the test with the stand-in on a free port, named in the service's registry setting
        /// as a user sets it, with Debug_DisableCertValidation=1 (the stand-in is plain HTTP); the
        /// settings' former values come back afterwards.
        /// </summary>
        private static async Task WithStandIn(Func<StandInServer, StringWriter, Task> test)
        {
            var data = CreateDataFolder();
            var log = new StringWriter();
            // The usings are disposed in reverse order: the server stops, the key closes, and then
            // the snapshot puts back the two values it captured before they were set here.
            using (new RegistrySnapshot(new[] { (KeyPath, CirrusConstants.ConfigKey.Debug_UseTestServerServices), (KeyPath, Constants.RegistrySettings.DisableCertValidation) }))
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            using (var server = new StandInServer(TestSupport.FreePort(), data, log))
            {
                key.SetValue(CirrusConstants.ConfigKey.Debug_UseTestServerServices, server.BaseUrl);
                key.SetValue(Constants.RegistrySettings.DisableCertValidation, 1);
                try
                {
                    // Started inside the try so that the data folder is deleted even when start-up
                    // or the test fails.
                    server.Start();
                    await test(server, log);
                }
                finally
                {
                    Directory.Delete(data, true);
                }
            }
        }

        [Fact]
        public async Task EntitlementRun_StoresTheStandInsEntitlements_AndDropsTheInvalidOne()
        {
            var repository = CreateDatabase();
            var registry = new MemoryRegistry();
            var nga = new RecordingNgaNotification();
            try
            {
                await WithStandIn(async (server, log) =>
                {
                    var loader = CreateLoader(repository, registry, nga);

                    // Without Debug_DisableCertValidation the server check (https, pinned chain)
                    // refuses the plain-HTTP stand-in before any call: nothing asked, nothing stored.
                    using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
                        key.DeleteValue(Constants.RegistrySettings.DisableCertValidation);
                    // This run happens while the switch is missing; the SetValue after the
                    // assertions turns it back on for the real run.
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginTask).FullName);
                    Assert.DoesNotContain("entitlements for", log.ToString());
                    Assert.Empty(await repository.SelectAsync<ClientApplication>());
                    using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
                        key.SetValue(Constants.RegistrySettings.DisableCertValidation, 1);

                    // As the service runs it at start-up: no context.
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginTask).FullName);

                    Assert.Contains($"entitlements for {ServiceTag} (client version ", log.ToString());
                    Assert.Contains($"pending downloads for {ServiceTag}: 2", log.ToString());

                    // Ordered by LocalLocation, which holds the entitlement id as text, so Editor
                    // (11) comes first and the Broken entitlement 13 must be absent.
                    var applications = (await repository.SelectAsync<ClientApplication>()).OrderBy(a => a.LocalLocation).ToList();
                    Assert.Equal(new[] { "11", "12" }, applications.Select(a => a.LocalLocation));
                    Assert.Equal(new[] { "Editor", "Game" }, applications.Select(a => a.Name));
                    Assert.All(applications, a => Assert.Equal(ClientApplicationStatus.Available, a.ApplicationStatus));
                    var editor = applications[0];
                    Assert.Equal(server.BaseUrl + "fulfillment/files/Editor.msi", editor.DownloadFileUrl);
                    Assert.Equal("Editor.msi", editor.DownloadFileName);
                    Assert.Equal(64, editor.Hash.Length);
                    Assert.Equal("/qn", editor.SilentCommandArgs);
                    Assert.Equal("KEY-11", editor.LicenseKey);
                    // The icon is saved as a local file; it lies outside the database, so the test
                    // deletes it at the end.
                    Assert.True(File.Exists(editor.IconPath));
                    Assert.Equal(Constants.File.DefaultCirrusIcon, applications[1].IconPath);

                    var messages = repository.SelectIncludes<Message>(m => m.ManifestItems).ToList();
                    // Each stored application has its own delivery message, so the two sets of
                    // MessageIds must match exactly.
                    Assert.Equal(applications.Select(a => a.MessageId).OrderBy(id => id), messages.Select(m => m.MessageId).OrderBy(id => id));
                    Assert.All(messages, m => Assert.Equal(MessageTemplate.ClientApplicationDelivery, m.MessageTemplate));
                    Assert.Equal("editor.png", messages.Single(m => m.MessageId == editor.MessageId).ManifestItems.Single().Value);
                    Assert.Equal(2, (await repository.SelectAsync<Notification>()).Count());

                    // The downloads queued for the download plug-in.
                    var downloads = (await repository.SelectAsync<Download>()).ToList();
                    // Download.MessageId is text, so the Guids are compared as strings, and both
                    // downloads wait as download requests.
                    Assert.Equal(applications.Select(a => a.MessageId.ToString()).OrderBy(id => id), downloads.Select(d => d.MessageId).OrderBy(id => id));
                    Assert.All(downloads, d => Assert.Equal(DownloadStatus.DownloadRequest, d.Status));
                    Assert.Equal(editor.Hash, downloads.Single(d => d.MessageId == editor.MessageId.ToString()).Hash);

                    // The in-memory registry now holds EntitlementCheckComplete=1, where 0 is the
                    // default when the setting is unset, and the NGA notification has been sent
                    // exactly once.
                    Assert.Equal(1, registry.GetSetting(Constants.RegistrySettings.EntitlementCheckComplete, 0));
                    Assert.Equal(1, nga.Calls);

                    // The server's slow polling frequency becomes the task's interval.
                    var task = (await repository.SelectAsync<PluginTask>()).Single(t => t.Name == typeof(CirrusPluginTask).FullName);
                    // The task row is found by its type name, then its configuration by
                    // ConfigurationId.
                    Assert.Equal(4320, (await repository.SelectAsync<PluginTaskConfiguration>()).Single(c => c.Id == task.ConfigurationId).ExecutingInterval);

                    // A second run (each IsAlive runs one) stores nothing twice.
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginTask).FullName);
                    Assert.Equal(2, (await repository.SelectAsync<ClientApplication>()).Count());
                    Assert.Equal(2, (await repository.SelectAsync<Download>()).Count());
                    File.Delete(editor.IconPath);
                });
            }
            finally
            {
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task StatusTask_ReportsAFailedDownloadToTheStandIn_Once()
        {
            var repository = CreateDatabase();
            try
            {
                var messageId = Guid.NewGuid();
                // LocalLocation 11 is the entitlement id the report must carry; DFUpdated false
                // marks the failed download as not yet reported.
                repository.Insert(new ClientApplication { Name = "Editor", MessageId = messageId, LocalLocation = "11", ApplicationStatus = ClientApplicationStatus.Available });
                repository.Insert(new Download { MessageId = messageId.ToString(), FileName = "Editor.msi", Status = DownloadStatus.Failed, DFUpdated = false });

                await WithStandIn(async (server, log) =>
                {
                    var loader = CreateLoader(repository, new MemoryRegistry(), new RecordingNgaNotification());

                    // As the service runs it on a reset message.
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginStatusTask).FullName);
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginStatusTask).FullName);

                    Assert.Contains($"download status of entitlement 11 of {ServiceTag}: Failed", log.ToString());
                    using (var client = new WebClient())
                    {
                        var statuses = (JArray)JObject.Parse(client.DownloadString(server.BaseUrl + "fulfillment/reports"))["DownloadStatuses"];
                        var status = (JObject)Assert.Single(statuses);
                        Assert.Equal("11", status.Value<string>("EntitlementId"));
                        Assert.Equal("Failed", status.Value<string>("Status"));
                    }

                    Assert.True((await repository.SelectAsync<Download>()).Single().DFUpdated);
                });
            }
            finally
            {
                await repository.DeleteDatabase();
            }
        }

        [Fact]
        public async Task StatusTask_WithTheServiceUnreachable_KeepsEachStatusForTheNextRun()
        {
            var repository = CreateDatabase();
            try
            {
                Guid editor = Guid.NewGuid(), game = Guid.NewGuid();
                // Editor has a failed download and Game a failed install, and neither has been
                // reported yet.
                repository.Insert(new ClientApplication { Name = "Editor", MessageId = editor, LocalLocation = "11", ApplicationStatus = ClientApplicationStatus.Available });
                repository.Insert(new ClientApplication { Name = "Game", MessageId = game, LocalLocation = "12", ApplicationStatus = ClientApplicationStatus.Available });
                repository.Insert(new Download { MessageId = editor.ToString(), FileName = "Editor.msi", Status = DownloadStatus.Failed, DFUpdated = false });
                repository.Insert(new Install { MessageId = game.ToString(), FileName = "Game.exe", Status = InstallStatus.Failed, DFUpdated = false });

                await WithStandIn(async (server, log) =>
                {
                    var loader = CreateLoader(repository, new MemoryRegistry(), new RecordingNgaNotification());

                    // No server answers at the set address: nothing is sent, nothing marked sent.
                    using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
                        key.SetValue(CirrusConstants.ConfigKey.Debug_UseTestServerServices, $"http://127.0.0.1:{TestSupport.FreePort()}/");
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginStatusTask).FullName);
                    Assert.False((await repository.SelectAsync<Download>()).Single().DFUpdated);
                    Assert.False((await repository.SelectAsync<Install>()).Single().DFUpdated);

                    // The stand-in answers: the next run sends both.
                    using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
                        key.SetValue(CirrusConstants.ConfigKey.Debug_UseTestServerServices, server.BaseUrl);
                    loader.SyncExecute(typeof(CirrusPlugin).FullName, typeof(CirrusPluginStatusTask).FullName);
                    using (var client = new WebClient())
                    {
                        var statuses = (JArray)JObject.Parse(client.DownloadString(server.BaseUrl + "fulfillment/reports"))["DownloadStatuses"];
                        // A failed download is reported as Failed and a failed install as
                        // InstallFailed, in entitlement order, 11 then 12.
                        Assert.Equal(new[] { "11 Failed", "12 InstallFailed" }, statuses.Select(t => t.Value<string>("EntitlementId") + " " + t.Value<string>("Status")));
                    }
                });
            }
            finally
            {
                await repository.DeleteDatabase();
            }
        }

        /// <summary>
        /// Records every context it is given, null when called without one; Dispose has nothing to
        /// release.
        /// </summary>
        private sealed class RecordingPlatinumEventSender : IPlatinumEventSender
        {
            public List<PluginContext> Events { get; } = new List<PluginContext>();

            public void SendEventTelemetryPlugin(PluginContext context = null) => Events.Add(context);

            public void Dispose()
            {
            }
        }
    }
}
