/*
 * Runs as a scheduled job that drives an external launcher executable through three verbs:
 * createshortcut, toast and deleteshortcut. It stops once the UWP UI package is found installed or
 * a retry count reaches its maximum. Execute resolves its logger, repository and UWP helper from
 * the dependency injector. It then checks the retry counter on the newest Application row and
 * checks installation under impersonation. Each attempt raises the counter and saves it before
 * anything is launched, so a run that fails midway still counts. Any exception is logged rather
 * than rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Quartz;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Microsoft.Win32;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core;

namespace Torritix.D3.Scheduler.QuartzNet
{
    public class UILauncherJob : IJob
    {
        private string _uiToastArgs = "toast";
        private string _uiShortcutArgs = "createshortcut";
        private IWin32Logging Logger { get; set; }
        private IClientDataRepository Repository { get; set; }
        private IUwpAppsHelper UwpAppsHelper { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger = DependencyInjector.GetDependency<IWin32Logging>();
                Logger.Debug(new LogMessage
                { 
                    Message = "Entering UILauncherJob", 
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                Repository = DependencyInjector.GetDependency<IClientDataRepository>();
                Logger = DependencyInjector.GetDependency<IWin32Logging>();
                UwpAppsHelper = DependencyInjector.GetDependency<IUwpAppsHelper>();
                Logger.Info(new LogMessage { Message = "UILauncherJob.Execute()", MethodBase = MethodBase.GetCurrentMethod() });
                // Returns false once the newest Application's UILauncherCount reaches the
                // configured maximum, so later runs skip everything below.
                if (await ShouldRunUILauncher())
                {
                    //update the count with the retries, 3 is max
                    var applications =
                        await Repository.SelectAsync<Application>().ConfigureAwait(false);
                    // The application with the highest Id is the one counted, the same row
                    // ShouldRunUILauncher read; an empty table makes Last throw, which the catch
                    // below logs.
                    var app = applications.OrderBy(x => x.Id).Last();

                    Task<bool> isUiInstalled = null;
                    // The installation check runs inside RunImpersonated, and the lambda only
                    // stores the started task; reading Result afterwards blocks until that check
                    // completes.
                    ImpersonationHelper.RunImpersonated(async () =>
                                        {
                                            isUiInstalled = UwpAppsHelper.IsAppInstalledAsync(Constants.Uwp.UIPACKAGENAME);
                                            return;
                                        },
                                        "IsAppInstalledAsync"
                                        );
                    if (isUiInstalled.Result)
                    {
                        Logger.Info(new LogMessage() { Message = string.Format("UWP UI is installed?:{0}", isUiInstalled.Result), MethodBase = MethodBase.GetCurrentMethod() });
                        app.UILauncherCount = Constants.Uwp.UILauncherMaxCount; //This is to stop the job from getting ran again.
                        await EntityUpdateHelper.UpdateApplicationEntityAsync(Repository, app).ConfigureAwait(false);
                        return;
                    }

                    Logger.Info(new LogMessage() { Message = string.Format("UWP UI is installed?:{0}", isUiInstalled.Result), MethodBase = MethodBase.GetCurrentMethod() });
                    // A null count is treated as zero, so a first attempt stores 1, and the count
                    // is saved before any process is launched.
                    app.UILauncherCount = (app.UILauncherCount ?? 0) + 1;
                    await EntityUpdateHelper.UpdateApplicationEntityAsync(Repository, app).ConfigureAwait(false);

                    var exitCode = -1;
                    string commandLine = string.Empty;
                    // The launcher is expected in the same folder as this job's own assembly, as
                    // worked out by AssemblyDirectory.
                    string UILauncherPath = Path.Combine(AssemblyDirectory, Constants.Uwp.UILauncherCommand);
                    var filePath = Path.Combine(Constants.File.ProgramDataResourcesPath, Constants.File.ManualInstallBatchFileName);

                    var debugMessage = "UILauncherProcessName: Torritix.D3.WinSvc.UILauncher and command : " + _uiShortcutArgs;
                    Logger.Info(new LogMessage { Message = debugMessage, MethodBase = MethodBase.GetCurrentMethod() });

                    // Passing false truncates the file, so it only ever holds the latest command
                    // line, written as ASCII.
                    using (StreamWriter outputFile = new StreamWriter(filePath, false, Encoding.ASCII))
                    {
                        // The path is quoted only when it contains a space, e.g. C:\Program
                        // Files\App\launcher.exe becomes "C:\Program Files\App\launcher.exe"
                        // createshortcut, so the batch line is read as one program name.
                        commandLine = UILauncherPath.Contains(" ") ? "\"" + UILauncherPath + "\"" : UILauncherPath;
                        commandLine = commandLine + " " + _uiShortcutArgs;
                        outputFile.WriteLine(commandLine);
                        outputFile.Close();
                    }

                    // FileName is the launcher itself and Arguments the verb; the batch file
                    // keeps the whole command line.
                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = UILauncherPath,
                        Arguments = _uiShortcutArgs,
                        WorkingDirectory = Constants.File.ProgramDataResourcesPath,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // The launch goes through ImpersonationHelper with the logger passed along,
                    // and the 20-second pause holds the thread before the batch file is
                    // overwritten with the toast command.
                    ImpersonationHelper.InstallInteractively(processStartInfo, out exitCode, Logger);
                    Thread.Sleep(20000);

                    debugMessage = "UILauncherProcessName: Torritix.D3.WinSvc.UILauncher and command : " + _uiToastArgs;
                    Logger.Info(new LogMessage { Message = debugMessage, MethodBase = MethodBase.GetCurrentMethod() });
                    using (StreamWriter outputFile = new StreamWriter(filePath, false, Encoding.ASCII))
                    {
                        commandLine = UILauncherPath.Contains(" ") ? "\"" + UILauncherPath + "\"" : UILauncherPath;
                        commandLine = commandLine + " " + _uiToastArgs;
                        outputFile.WriteLine(commandLine);
                        outputFile.Close();
                    }
                    processStartInfo.Arguments = _uiToastArgs;
                    processStartInfo.FileName = UILauncherPath;
                    ImpersonationHelper.InstallInteractively(processStartInfo, out exitCode, Logger);
                    // A shorter 10-second pause follows the toast launch before leftover launcher
                    // processes are killed.
                    Thread.Sleep(10000);

                    //kill any process left open.
                    var processesByName = Process.GetProcessesByName("Torritix.D3.WinSvc.UILauncher");
                    if (processesByName.Length > 0)
                    {
                        foreach (var process in processesByName)
                        {
                            // Every process with that name is killed, including any this job did
                            // not start itself.
                            process.Kill();
                        }
                    }

                    commandLine = UILauncherPath.Contains(" ") ? "\"" + UILauncherPath + "\"" : UILauncherPath;
                    commandLine = commandLine + " deleteshortcut";
                    processStartInfo.Arguments = "deleteshortcut";
                    processStartInfo.FileName = UILauncherPath;
                    // The deleteshortcut verb is launched last, after the kill, with no batch file
                    // write and no pause after it.
                    ImpersonationHelper.InstallInteractively(processStartInfo, out exitCode, Logger);
                }
            }
            catch (Exception e)
            {
                // Logger is used null-conditionally because the failure may come before the logger
                // was resolved; inner exception messages are flattened into the entry, with a
                // fresh Guid as its error id.
                Logger?.Error(new LogMessage
                {
                    CmpName = Constants.LocalSettings.UIError,
                    ErrCode = "UI-420",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    Message = "Error running UILauncher",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Kills any running processes with the given name and logs whether the command file exists
        /// beside the assembly. It then starts that file with args, with redirected streams and no
        /// window, and blocks until it exits.
        /// </summary>
        private void ShowToaster(string processname, string command, string args)
        {
            Logger.Debug(new LogMessage { Message = "Trying to : " + args, MethodBase = MethodBase.GetCurrentMethod() });
            Logger.Debug(InputOutputPathExtensions.isSafeExists(Path.Combine(AssemblyDirectory, command))
                ? new LogMessage { Message = @"File is : " + Path.Combine(AssemblyDirectory, command) + @" : YeePEEEEEEEEEEEEEEEEEEE", MethodBase = MethodBase.GetCurrentMethod() }
                : new LogMessage { Message = @"File " + Path.Combine(AssemblyDirectory, command) + @" is missing", MethodBase = MethodBase.GetCurrentMethod() });

            var processesByName = Process.GetProcessesByName(processname);
            if (processesByName.Length > 0)
            {
                foreach (var process in processesByName)
                {
                    process.Kill();
                }
            }

            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(AssemblyDirectory, command), args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                ErrorDialog = true,
                LoadUserProfile = true
            }))
                process.WaitForExit();
        }

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI; taking its Path and unescaping it turns %20 back into
                // spaces before the file name is dropped, leaving the assembly's folder.
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        private async Task<bool> ShouldRunUILauncher()
        {
            var applications =
                await Repository.SelectAsync<Torritix.D3.Core.Models.Application>().ConfigureAwait(false);
            var app = applications.OrderBy(x => x.Id).Last();
            // Null means no attempt yet; e.g. with a maximum of 3, counts 0 through 2 allow a run
            // and 3 stops it.
            return app.UILauncherCount == null || app.UILauncherCount < Constants.Uwp.UILauncherMaxCount;
        }
    }
}
