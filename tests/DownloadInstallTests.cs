/*
 * Runs the download and install plug-ins end to end through a MEF-composed loader and the
 * HsaServerCommunicationProvider. Each test gets a fresh SQLite database, a local StandInServer
 * and its own temporary data and target folders. The constructor seeds the server's data folder
 * and composes the loader with the repository, a logger and a recorder that queues each telemetry
 * event name. Tests either call loader tasks synchronously or hand a message to the provider and
 * poll with WaitFor. They then check the Download, Install and ClientApplication rows, the files
 * on disk, the BITS job list and the recorded events. Dispose stops the server and removes the
 * database and both folders.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BackendServer;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using SharpBits.Base;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.PluginManager;
using Torritix.D3.WinSvc.Plugins.DownloadPlugin;
using Torritix.D3.WinSvc.Plugins.InstallPlugin;
using Torritix.D3.WinSvc.Security;
using Xunit;
using Plugins = Torritix.D3.Core.Constants.Plugins;

namespace Torritix.D3.Tests
{
    /// <summary>
    /// The download plug-in's tasks (BITS stand-in) and the install plug-in's task, run through the
    /// loader and the client channel's provider, against the back-end stand-in on a free port with
    /// its download area at 64 KB/s.
    /// </summary>
    [Collection("Database")]
    public class DownloadInstallTests : IDisposable
    {
        /// <summary>
        /// Named with a fresh GUID so each test's instance has its own database, which Dispose
        /// deletes.
        /// </summary>
        private readonly ClientDataSQLiteRepository _repository;
        /// <summary>
        /// Files written under its downloads folder are fetched at BaseUrl plus "downloads/", and
        /// its fulfillment folder holds devices.json and the files that the pending-downloads query
        /// refers to.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "DownloadInstallData" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Root of every download's LocalLocation; only the code under test or a test's setup
        /// creates it, which is why Dispose checks that it exists first.
        /// </summary>
        private readonly string _target = Path.Combine(Path.GetTempPath(), "DownloadInstallTarget" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer _server;
        /// <summary>
        /// Filled from the plug-ins' threads by RecordingPlatinumEventSender, so it is a concurrent
        /// queue; tests read the names in the order they were enqueued.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
        private readonly ILoader _loader;

        public DownloadInstallTests()
        {
            _repository = new ClientDataSQLiteRepository("DownloadInstallTests" + Guid.NewGuid().ToString("N"));
            _repository.CreateDatabaseIfNotExist();
            _repository.InitializeDatabaseTables();

            Directory.CreateDirectory(Path.Combine(_data, "downloads"));
            Directory.CreateDirectory(Path.Combine(_data, "fulfillment", "files"));
            // With 65536 bytes a second, the 262144-byte file of StartLargeDownload needs 262144 /
            // 65536 = 4 seconds, which is long enough for a pause or cancel to reach it while it
            // is active.
            File.WriteAllText(Path.Combine(_data, "downloads", "settings.json"), "{\"BytesPerSecond\": 65536}");
            // Binding port 0 lets the OS choose a free loopback port; the listener is stopped at
            // once so the server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // TextWriter.Null discards whatever the server writes to its log.
            _server = new StandInServer(port, _data, TextWriter.Null);
            _server.Start();

            // The catalog holds only the loader and the two plug-ins; the values composed next
            // satisfy their imports, and the loader is resolved last so composition sees all of
            // them.
            var container = new CompositionContainer(new TypeCatalog(typeof(Loader), typeof(DownloadPlugin), typeof(InstallPlugin)));
            container.ComposeExportedValue<IClientDataRepository>(_repository);
            container.ComposeExportedValue<IWin32Logging>(new Win32Logging());
            container.ComposeExportedValue<IPlatinumEventSender>(new RecordingPlatinumEventSender(_events));
            _loader = container.GetExportedValue<ILoader>();
        }

        /// <summary>
        /// xUnit creates a new instance for every test, so this teardown runs after each one.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            // Dispose is synchronous, so the asynchronous delete is waited on here.
            _repository.DeleteDatabase().GetAwaiter().GetResult();
            Directory.Delete(_data, true);
            if (Directory.Exists(_target))
            {
                Directory.Delete(_target, true);
            }
        }

        /// <summary>
        /// Each download lands in its own folder, _target/messageId/fileName. Hash checking is on
        /// only when a hash is given, and it always uses SHA-256. The signature check is always
        /// off.
        /// </summary>
        private PluginContext DownloadContext(Guid messageId, string url, string fileName, string hash) => new PluginContext
        {
            Parameters = new Dictionary<string, object>
            {
                { "MessageId", messageId },
                { "LocalLocation", Path.Combine(_target, messageId.ToString(), fileName) },
                { "FileName", fileName },
                { "Url", url },
                { "DoCheckHash", hash != null },
                { "Hash", hash },
                { "HashType", HashType.SHA256 },
                { "DoCheckTorritixSignature", false }
            }
        };

        /// <summary>
        /// Single throws unless exactly one Download row has the message id, so it also catches a
        /// duplicated row.
        /// </summary>
        private Download Row(Guid messageId) => _repository.Select<Download>().Single(d => d.MessageId == messageId.ToString());

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test with "timed out" after 30 seconds; because the
            // condition is tested before the deadline, a success on the last poll still passes.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            {
                // BitConverter gives pairs such as "AB-01"; dropping the hyphens and lowering the
                // case yields the 64-character lowercase hex string used as Hash.
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>A 256 KB file of the download area: four ranges, about four seconds.</summary>
        private Task<RulesetResult> StartLargeDownload(Guid messageId, byte[] bytes)
        {
            // Seed 1 makes the content repeatable, and the caller's array keeps it for a later
            // byte-for-byte comparison.
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(_data, "downloads", "large.bin"), bytes);
            // SyncExecute blocks until the transfer ends, so it runs on the thread pool while the
            // test keeps control.
            var download = Task.Run(() => _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginTaskName, DownloadContext(messageId, _server.BaseUrl + "downloads/large.bin", "large.bin", null)));
            // The method returns only once the row is Active, so the pause or cancel that follows
            // meets a running transfer.
            WaitFor(() => _repository.Select<Download>().Any(d => d.MessageId == messageId.ToString() && d.Status == DownloadStatus.Active));
            return download;
        }

        /// <summary>
        /// Pause and cancel take MessageId as a list of GUIDs, whereas download and resume take a
        /// single Guid.
        /// </summary>
        private static PluginContext MessageIdList(Guid messageId) => new PluginContext { Parameters = new Dictionary<string, object> { { "MessageId", new List<Guid> { messageId } } } };

        /// <summary>
        /// Fetches the pending-download announcement over HTTP and downloads whatever it names,
        /// then repeats the download with a wrong hash.
        /// </summary>
        [Fact]
        public void Download_OfAPendingDownload_IsCompleteWithTheHashTheServerAnnounces()
        {
            File.WriteAllText(Path.Combine(_data, "fulfillment", "files", "Tool.exe"), "tool installer");
            // devices.json lists one pending download for device TAG1, located at the Tool.exe
            // just written.
            File.WriteAllText(Path.Combine(_data, "fulfillment", "devices.json"), "{\"TAG1\": {\"PendingDownloads\": [{\"DigitalDownloadID\": 1, \"PackageID\": 1, \"DownloadLocations\": [\"Tool.exe\"]}]}}");
            JObject announced;
            using (var client = new WebClient())
            {
                // The header carries TAG1, the device key used in devices.json.
                client.Headers["X-Torritix-STP"] = "now|TORRITIX1|TAG1|vendor|name|board|product";
                // The first announced entry supplies both the URL and the hash passed to the
                // download task, so what the server announces is checked against what it serves.
                announced = (JObject)JArray.Parse(client.DownloadString(_server.BaseUrl + "fulfillment/downloads/pending"))[0];
            }

            var id = Guid.NewGuid();
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginTaskName, DownloadContext(id, (string)announced["DownloadLocations"][0], "Tool.exe", (string)announced["Hash"]));

            var download = Row(id);
            Assert.Equal(DownloadStatus.Complete, download.Status);
            Assert.Equal(100, download.DownloadProgress);
            Assert.Equal("tool installer", File.ReadAllText(download.LocalLocation));
            // Exactly these two events in this order; any extra event would break the sequence
            // match.
            Assert.Equal(new[] { "DownloadStarted", "DownloadCompleted" }, _events);

            // A file that does not match its hash fails the security check.
            var other = Guid.NewGuid();
            // Sixty-four zeros have the length of a SHA-256 hex digest but do not match the file,
            // so the row gets the signature-check failure status.
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginTaskName, DownloadContext(other, (string)announced["DownloadLocations"][0], "Tool.exe", new string('0', 64)));
            Assert.Equal(DownloadStatus.TorritixSignatureCheckFailed, Row(other).Status);
        }

        [Fact]
        public async Task Download_PausedWhileActive_ResumesToComplete()
        {
            var id = Guid.NewGuid();
            var bytes = new byte[256 * 1024];
            var download = StartLargeDownload(id, bytes);

            // The pause task is synchronous, so the row is expected to be Paused as soon as it
            // returns, even though the download task is still finishing.
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginPauseDownloadTask, MessageIdList(id));
            Assert.Equal(DownloadStatus.Paused, Row(id).Status);
            // Awaiting lets the download task return after the pause, before the BITS job and row
            // are inspected.
            await download;

            // The job waits, suspended, with part of the file.
            var job = new BitsManager().EnumJobs().Values.Single(j => j.DisplayName.EndsWith(id.ToString()));
            Assert.Equal(JobState.Suspended, job.State);
            // Between 1 and 262143 bytes: some, but not all, of the file arrived before the pause.
            Assert.InRange(job.Progress.BytesTransferred, 1UL, (ulong)bytes.Length - 1);
            Assert.Equal(DownloadStatus.Paused, Row(id).Status);
            // No local file exists yet, because the file appears only when the download completes.
            Assert.False(File.Exists(Row(id).LocalLocation));

            // Resume runs until the transfer finishes, so status and content can be checked
            // straight after it.
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginResumeDownloadTask, new PluginContext { Parameters = new Dictionary<string, object> { { "MessageId", id } } });

            Assert.Equal(DownloadStatus.Complete, Row(id).Status);
            // The byte-for-byte match with the seeded content shows the resumed transfer produced
            // the whole file intact.
            Assert.Equal(bytes, File.ReadAllBytes(Row(id).LocalLocation));
        }

        [Fact]
        public async Task Download_CancelledWhileActive_Fails_AndLeavesNoFile()
        {
            var id = Guid.NewGuid();
            var download = StartLargeDownload(id, new byte[256 * 1024]);

            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginCancelDownloadsTask, MessageIdList(id));
            // Awaiting the download task lets its loop see the cancelled job and record the
            // failure before the asserts run.
            await download;

            // The cancel task marks the row Unknown; the transfer's loop then finds the job cancelled.
            Assert.Equal(DownloadStatus.Failed, Row(id).Status);
            // GetFiles throws if the folder is missing, so this also expects the message's folder
            // to remain, but empty.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Row(id).LocalLocation)));
            // No BITS job for this message id may be left behind.
            Assert.DoesNotContain(new BitsManager().EnumJobs().Values, j => j.DisplayName.EndsWith(id.ToString()));
            // Only the last event is checked, because the events recorded before the failure may
            // vary.
            Assert.Equal("DownloadPluginFailed", _events.Last());
        }

        [Fact]
        public void Download_FromTheClientChannel_OfAnUnsignedFile_FailsTheSignatureCheck()
        {
            var file = Path.Combine(_data, "downloads", "App.exe");
            File.WriteAllText(file, "an unsigned app");
            var id = Guid.NewGuid();
            // The hash matches the served file, so the signature check is the only check left to
            // fail.
            _repository.Insert(new ClientApplication { Name = "App", MessageId = id, DownloadFileUrl = _server.BaseUrl + "downloads/App.exe", DownloadFileName = "App.exe", Hash = Sha256(file) });
            var provider = new HsaServerCommunicationProvider(null, null, new Win32Logging());

            // This call is not relied on to finish the download; the Download row is polled for
            // the outcome instead.
            provider.InitiateDownloadProcess(_loader, new HsaCommunicationMessage { DownloadMessage = new DownloadMessage { DownloadCommand = DownloadCommand.Download, MessageId = id } }, _repository);

            WaitFor(() => _repository.Select<Download>().Any(d => d.MessageId == id.ToString() && d.Status == DownloadStatus.TorritixSignatureCheckFailed));
            var download = Row(id);
            try
            {
                // Transferred and matching its hash, but not signed: WinTrust (the native stand-in) finds no signature.
                Assert.True(download.DoCheckTorritixSignature);
                Assert.True(FileChecker.MatchesExpectedHash(download.LocalLocation, Sha256(file), HashType.SHA256));
                Assert.False(CertChecker.IsSignedByTorritix(download.LocalLocation));
                // GetSigningInfo is expected to throw with this code in its message.
                Assert.Contains("0x800b0100", Assert.ThrowsAny<Exception>(() => SigningHelper.GetSigningInfo(download.LocalLocation)).Message);
            }
            finally
            {
                // Removes the download folder whether or not the asserts pass.
                Directory.Delete(Path.GetDirectoryName(download.LocalLocation), true);
            }
        }

        [Fact]
        public void Install_OfADownloadedFile_RunsItsInstallerSilently()
        {
            // The installer: a small program that writes its arguments to the file its last one names.
            var installer = Path.Combine(_data, "downloads", "Setup.exe");
            // Compiled at run time into the downloads folder so the server can serve it; CodeDom
            // reports problems in Errors, which must be empty.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer },
                "class Setup { static int Main(string[] a) { System.IO.File.WriteAllText(a[a.Length - 1], string.Join(\" \", a)); return 0; } }");
            Assert.Empty(compiled.Errors);
            var marker = Path.Combine(_target, "installed.txt");
            var id = Guid.NewGuid();
            // The silent args /S "<marker>" reach the program as two arguments, /S and the marker
            // path without its quotes, so the marker file ends up containing "/S <marker>".
            _repository.Insert(new ClientApplication
            {
                Name = "Setup", MessageId = id, InstallerName = "Setup.exe", IsSilentInstall = true, SilentCommandArgs = "/S \"" + marker + "\"",
                InteractiveCommandArgs = string.Empty, CustomScript = string.Empty, RegistryKey = string.Empty, ApplicationStatus = ClientApplicationStatus.Available
            });
            // The download has to complete first, because the install works from the downloaded
            // file.
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginTaskName, DownloadContext(id, _server.BaseUrl + "downloads/Setup.exe", "Setup.exe", Sha256(installer)));
            Assert.Equal(DownloadStatus.Complete, Row(id).Status);

            new HsaServerCommunicationProvider(null, null, new Win32Logging()).InitiateInstallProcess(_repository, _loader,
                new HsaCommunicationMessage { InstallMessage = new InstallMessage { InstallCommand = InstallCommand.Install, MessageId = id } });

            // The install runs apart from this call; either final event ends the wait, and the
            // asserts then distinguish success from failure.
            WaitFor(() => _events.Contains("InstallationCompleted") || _events.Contains("InstallationFailed"));
            Assert.Equal(InstallStatus.Installed, _repository.Select<Install>().Single(i => i.MessageId == id.ToString()).Status);
            Assert.Equal(ClientApplicationStatus.Installed, _repository.Select<ClientApplication>().Single(a => a.MessageId == id).ApplicationStatus);
            Assert.Equal("/S " + marker, File.ReadAllText(marker));
            // A successful install is expected to delete the folder the installer was downloaded
            // into.
            Assert.False(Directory.Exists(Path.GetDirectoryName(Row(id).LocalLocation)));
        }

        [Fact]
        public void Install_OfAnMsiPackage_Interactively_GivesMsiexecThePackageFile()
        {
            var package = Path.Combine(_data, "downloads", "Tool.msi");
            File.WriteAllText(package, "a tool package");
            var id = Guid.NewGuid();
            _repository.Insert(new ClientApplication
            {
                Name = "Tool", MessageId = id, InstallerName = "Tool.msi", IsSilentInstall = false, SilentCommandArgs = string.Empty,
                InteractiveCommandArgs = "/passive", CustomScript = string.Empty, RegistryKey = string.Empty, ApplicationStatus = ClientApplicationStatus.Available
            });
            _loader.SyncExecute(Plugins.DownloadPluginName, Plugins.DownloadPluginTaskName, DownloadContext(id, _server.BaseUrl + "downloads/Tool.msi", "Tool.msi", Sha256(package)));
            // Captured now because install.cmd is expected next to the package.
            var folder = Path.GetDirectoryName(Row(id).LocalLocation);

            new HsaServerCommunicationProvider(null, null, new Win32Logging()).InitiateInstallProcess(_repository, _loader,
                new HsaCommunicationMessage { InstallMessage = new InstallMessage { InstallCommand = InstallCommand.Install, MessageId = id } });

            // The interactive install writes the installer's command line to install.cmd and starts
            // it as the user; msiexec is not here, so the install goes no further.
            var batch = Path.Combine(folder, "install.cmd");
            // Waiting for a non-empty file avoids reading install.cmd while it is still empty.
            WaitFor(() => File.Exists(batch) && new FileInfo(batch).Length > 0);
            // Expected line: msiexec's full path, /i, the quoted package path, then
            // InteractiveCommandArgs.
            Assert.Equal("C:\\Windows\\System32\\msiexec.exe /i \"" + Path.Combine(folder, "Tool.msi") + "\" /passive", File.ReadAllText(batch).Trim());
        }

        [Fact]
        public void InstallRun_OfARequestWithoutItsClientApplication_GoesOnToTheNextRequest()
        {
            // Two queued requests whose files are missing; the first has no client application.
            var orphan = Guid.NewGuid();
            var listed = Guid.NewGuid();
            foreach (var id in new[] { orphan, listed })
            {
                // Both rows point at folders that are never created, so neither install can find
                // its installer.
                _repository.Insert(new Install { MessageId = id.ToString(), Name = "Tool", LocalLocation = Path.Combine(_target, id.ToString()), DownloadFileName = "Tool.exe", InstallerName = "Tool.exe", Status = InstallStatus.Pending, CreateDate = DateTime.UtcNow });
            }
            // Only listed gets a ClientApplication; orphan has none.
            _repository.Insert(new ClientApplication { Name = "Tool", MessageId = listed, ApplicationStatus = ClientApplicationStatus.Available });

            _loader.SyncExecute(Plugins.InstallPluginName, Plugins.InstallPluginTaskName);

            // The listed application is marked InstallFailed, which shows the run reached the
            // second request after the first one had no application.
            Assert.Equal(ClientApplicationStatus.InstallFailed, _repository.Select<ClientApplication>().Single(a => a.MessageId == listed).ApplicationStatus);
        }

        [Fact]
        public void InstallRun_OfAnInstallerThatFails_IsReportedFailed()
        {
            var id = Guid.NewGuid();
            var folder = Path.Combine(_target, id.ToString());
            Directory.CreateDirectory(folder);
            // The installer is compiled directly into the folder the Install row names, skipping
            // the download step; it writes nothing and exits with the nonzero code 1603.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(folder, "Setup.exe") },
                "class Setup { static int Main() { return 1603; } }");
            Assert.Empty(compiled.Errors);
            _repository.Insert(new Install
            {
                MessageId = id.ToString(), Name = "Setup", LocalLocation = folder, DownloadFileName = "Setup.exe", InstallerName = "Setup.exe", IsSilentInstall = true,
                SilentCommandArgs = string.Empty, InteractiveCommandArgs = string.Empty, CustomScript = string.Empty, Status = InstallStatus.Pending, CreateDate = DateTime.UtcNow
            });

            // The nonzero exit code is expected to make the run's outcome Failed and to mark the
            // row InstallFailed.
            Assert.Equal(Outcome.Failed, _loader.SyncExecute(Plugins.InstallPluginName, Plugins.InstallPluginTaskName).Outcome);
            Assert.Equal(InstallStatus.InstallFailed, _repository.Select<Install>().Single(i => i.MessageId == id.ToString()).Status);
        }

        /// <summary>
        /// Records the WinSvcEventName parameter of each telemetry call in the shared queue; it
        /// holds nothing to release, so Dispose is empty.
        /// </summary>
        private sealed class RecordingPlatinumEventSender : IPlatinumEventSender
        {
            private readonly ConcurrentQueue<string> _events;

            public RecordingPlatinumEventSender(ConcurrentQueue<string> events)
            {
                _events = events;
            }

            /// <summary>
            /// Expects a context whose Parameters contain WinSvcEventName as a string.
            /// </summary>
            public void SendEventTelemetryPlugin(PluginContext context = null) => _events.Enqueue((string)context.Parameters["WinSvcEventName"]);

            public void Dispose()
            {
            }
        }
    }
}
