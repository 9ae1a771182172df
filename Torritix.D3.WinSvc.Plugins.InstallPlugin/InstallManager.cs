/*
 * Runs one downloaded software install from start to finish for an Install record. It runs an
 * optional VBScript custom script, checks the downloaded file's hash and signature when asked,
 * unzips .zip downloads into the install folder, substitutes placeholders and then launches the
 * installer. StartInstall drives this sequence and returns at the first failing step.
 * InstallSilently and InstallInteractively start the installer process, and both pass its exit
 * code to InstallExited, which sets the install status and removes the install folder on success.
 * Results reach the caller by changes to the passed Install and RulesetResult, and a static logger
 * and a static confirmation flag are shared by every call.
 */
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.WinSvc.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Torritix.D3.WinSvc.Plugins.InstallPlugin
{
    /// <summary>
    /// Keeps no per-install state; the only state that survives between calls is held in the two
    /// static fields below.
    /// </summary>
    public static class InstallManager
    {
        private static readonly IWin32Logging _logger = new Win32Logging();
        /// <summary>
        /// Set by HandleCustomCommands from a CirrusHost.SkipRegKeyConfirmation directive; because
        /// it is static, the last value written stays in effect for later installs until another
        /// script sets it again.
        /// </summary>
        private static bool _skipRegKeyConfirmation = false;

        /// <summary>
        /// Changes and returns the same install object and writes Outcome and ErrorMessages into
        /// the caller's result; responseAction, when not null, receives the exception and an error
        /// code only for unzip, wallpaper and silent-install exceptions.
        /// </summary>
        public static async Task<Install> StartInstall(Install install, RulesetResult result,
            Action<Exception, string> responseAction)
        {
            // Status starts as failed, so each early return below leaves InstallFailed unless a
            // check sets DownloadFailed, or InstallExited or the wallpaper branch sets Installed.
            install.Status = InstallStatus.InstallFailed;

            // With LocalLocation C:\Temp\App and DownloadFileName app.zip this gives
            // C:\Temp\App\app.zip; everything below runs only if that path is non-blank and passes
            // isSafeExists, and otherwise the final else marks the outcome Failed.
            string fullDownloadFilePathName = Path.Combine(install.LocalLocation, install.DownloadFileName);
            if(!(string.IsNullOrWhiteSpace(fullDownloadFilePathName) || !fullDownloadFilePathName.isSafeExists()))
            {
                // Custom script first, if exist
                if(!string.IsNullOrEmpty(install.CustomScript))
                {
                    // The script runs before the integrity checks and before unzipping; a false
                    // result stops the install with the status still InstallFailed.
                    if(!await ExecuteCustomScript(install))
                    {
                        result.Outcome = Outcome.Failed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-230",
                            ErrId = Guid.NewGuid().ToString(),
                            Message = "Custom Script failed for " + install.Name,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        result.ErrorMessages = new List<string> {"Custom Script failed for " + install.Name};
                        return install;
                    }
                }

                //Check the download file security properties
                if(install.DoCheckHash)
                {
                    // On a hash mismatch the method returns with status DownloadFailed and the
                    // file path as the only error message; result.Outcome stays as the caller left
                    // it on this branch.
                    if(!FileChecker.MatchesExpectedHash(fullDownloadFilePathName, install.Hash, install.HashType))
                    {
                        install.Status = InstallStatus.DownloadFailed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-231",
                            ErrId = Guid.NewGuid().ToString(),
                            Message = "Security check failed for file " + fullDownloadFilePathName,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        result.ErrorMessages = new List<string>
                        {
                            "Security check failed for file " + fullDownloadFilePathName
                        };
                        return install;
                    }
                }
                if(install.DoCheckTorritixSignature)
                {
                    // Handled the same way as the hash check, with its own error code, when
                    // signature checking is requested for this install.
                    if(!CertChecker.IsSignedByTorritix(fullDownloadFilePathName))
                    {
                        install.Status = InstallStatus.DownloadFailed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-232",
                            ErrId = Guid.NewGuid().ToString(),
                            Message = "Security check failed for file " + fullDownloadFilePathName,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        result.ErrorMessages = new List<string>
                        {
                            "Security check failed for file " + fullDownloadFilePathName
                        };
                        return install;
                    }
                }

                // Only a lower-case .zip matches, because the comparison is ordinal; the archive
                // is extracted into the folder it was downloaded to, which is where InstallerName
                // is later resolved.
                if(Path.GetExtension(install.DownloadFileName) == ".zip")
                {
                    try
                    {
                        if(!Directory.Exists(install.LocalLocation))
                        {
                            install.LocalLocation.SafeCreateDirectory();
                        }
                        _logger.Debug(new LogMessage
                        {
                            Message = "Unzipping file " + install.DownloadFileName + " to " + install.LocalLocation,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });

                        ZipUtil.UnZipFile(fullDownloadFilePathName, install.LocalLocation);
                    }
                    catch(Exception e)
                    {
                        result.Outcome = Outcome.Failed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-233",
                            ErrId = Guid.NewGuid().ToString(),
                            ExceptionList = e.GetInnerExceptionMessages().ToList(),
                            Message = "Exception unzipping file " + install.DownloadFileName,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        result.Outcome = Outcome.Failed;
                        result.ErrorMessages = e.GetInnerExceptionMessages().ToList();
                        responseAction?.Invoke(e, "INSTMGR-233");
                        return install;
                    }
                }

                // Must run after unzipping and before the checks below, because they read the
                // substituted InstallerName; it also strips a leading backslash from that name.
                await ReplacePlaceholders(install);

                // wallpaper install begins here
                if(install.InstallerName.StartsWith("http"))
                {
                    // An InstallerName that starts with http (case-sensitive) skips the .exe/.msi
                    // dispatch; success marks the install Installed, while a non-success outcome
                    // only sets result.Outcome to Failed.
                    try
                    {
                        _logger.Debug(new LogMessage
                        {
                            Message =
                                "Interactively installing wallpaper " + install.InstallerName,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        var interactiveResult = await InstallInteractively(install);
                        if(interactiveResult.Outcome == Outcome.Success)
                        {
                            install.Status = InstallStatus.Installed;
                            _logger.Debug(new LogMessage
                            {
                                Message =
                                    "Successfully installed wallpaper " + install.InstallerName,
                                MethodBase = MethodBase.GetCurrentMethod()
                            });
                        }
                        else
                        {
                            result.Outcome = Outcome.Failed;
                            _logger.Error(new LogMessage
                            {
                                CmpName = LocalSettings.InstallManagerError,
                                ErrCode = "INSTMGR-234",
                                ErrId = Guid.NewGuid().ToString(),
                                Message =
                                    "Wallpaper install failed " + install.InstallerName,
                                MethodBase = MethodBase.GetCurrentMethod()
                            });
                        }
                    }
                    catch(Exception e)
                    {
                        result.Outcome = Outcome.Failed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-235",
                            ErrId = Guid.NewGuid().ToString(),
                            ExceptionList = e.GetInnerExceptionMessages().ToList(),
                            Message =
                                "Exception installing wallpaper " +
                                install.InstallerName,
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        result.ErrorMessages = e.GetInnerExceptionMessages().ToList();
                        responseAction?.Invoke(e, "INSTMGR-235");
                        return install;
                    }

                    // Returns here on both success and failure, so the extension dispatch below
                    // never sees this name.
                    return install;
                }

                // Dispatch uses the substituted installer name, not the downloaded file; any other
                // extension, including an upper-case .EXE, fails without running anything.
                string fileNameExtension = Path.GetExtension(install.InstallerName);
                if(fileNameExtension == ".exe" || fileNameExtension == ".msi")
                {
                    if(install.IsSilentInstall)
                    {
                        // Only the Outcome is copied back; the status and reboot flag were already
                        // set on install by InstallExited, and this path adds no error messages.
                        result.Outcome = (await InstallSilently(install, responseAction)).Outcome;
                    }
                    else
                    {
                        result.Outcome = (await InstallInteractively(install)).Outcome;
                    }
                }
                else
                {
                    result.Outcome = Outcome.Failed;
                    return install;
                }
            }
            else
            {
                // A blank path or a failed existence check runs nothing and leaves the status
                // InstallFailed.
                result.Outcome = Outcome.Failed;
            }
            return install;
        }

        /// <summary>
        /// Runs the installer without user interaction and waits for it; exceptions are logged,
        /// passed to responseAction and turned into a failed status instead of being rethrown.
        /// </summary>
        private static async Task<RulesetResult> InstallSilently(Install install, Action<Exception, string> responseAction)
        {
            var result = new RulesetResult{ Outcome = Outcome.Success};
            // Path.Combine returns its second argument unchanged when that argument is rooted, so
            // \setup.exe would discard LocalLocation; stripping the backslash gives
            // C:\Temp\App\setup.exe instead.
            if(install.InstallerName.StartsWith("\\"))
            {
                install.InstallerName = install.InstallerName.Remove(0, 1);
            }

            string commandLocation = Path.Combine(install.LocalLocation.ToString(), install.InstallerName);
            // A bare msiexec.exe, compared case-insensitively, is started by name without the
            // local folder in front, and SilentCommandArgs becomes its whole command line.
            if(install.InstallerName.ToLower() == "msiexec.exe")
            {
                commandLocation = install.InstallerName;
            }

            _logger.Debug(new LogMessage
            {
                Message = "Silently installing " + commandLocation,
                MethodBase = MethodBase.GetCurrentMethod()
            });

            string fileNameExtension = Path.GetExtension(install.InstallerName);
            // The test is case-sensitive, and a bare msiexec.exe also takes this branch.
            if(fileNameExtension == ".exe")
            {
                using(Process process = new Process())
                {
                    try
                    {
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = commandLocation,
                            UseShellExecute = true,
                            WorkingDirectory = install.LocalLocation,
                            Arguments = install.SilentCommandArgs
                        };

                        process.Start();
                        // WaitForExit blocks the calling thread until the installer ends; no
                        // timeout is set.
                        process.WaitForExit();

                        // InstallExited turns the exit code into the status and may delete
                        // LocalLocation, so nothing after it may rely on files there.
                        await InstallExited(process.ExitCode, install).ConfigureAwait(false);
                    }
                    catch(Exception e)
                    {
                        install.Status = InstallStatus.InstallFailed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-236",
                            ErrId = Guid.NewGuid().ToString(),
                            Message = "Exception silently installing " + install.LocalLocation,
                            ExceptionList = e.GetInnerExceptionMessages().ToList(),
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        responseAction?.Invoke(e, "INSTMGR-236");
                    }
                }
            }
            else if(fileNameExtension == ".msi")
            {
                using(Process process = new Process())
                {
                    try
                    {
                        // The package always goes through msiexec at a fixed system path with /i
                        // and /qn in front: setup.msi in C:\Temp\App with SilentCommandArgs ARG=1
                        // gives /i "C:\Temp\App\setup.msi" /qn ARG=1, and the runas verb asks the
                        // shell to start it elevated.
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = "C:\\Windows\\System32\\msiexec.exe",
                            Arguments = "/i \"" + Path.Combine(install.LocalLocation, install.InstallerName) +
                                        "\" /qn " + install.SilentCommandArgs,
                            UseShellExecute = true,
                            Verb = "runas"
                        };

                        process.Start();
                        process.WaitForExit();

                        await InstallExited(process.ExitCode, install).ConfigureAwait(false);
                    }
                    catch(Exception e)
                    {
                        install.Status = InstallStatus.InstallFailed;
                        _logger.Error(new LogMessage
                        {
                            CmpName = LocalSettings.InstallManagerError,
                            ErrCode = "INSTMGR-237",
                            ErrId = Guid.NewGuid().ToString(),
                            Message = "Exception silently installing " + install.LocalLocation,
                            ExceptionList = e.GetInnerExceptionMessages().ToList(),
                            MethodBase = MethodBase.GetCurrentMethod()
                        });
                        responseAction?.Invoke(e, "INSTMGR-237");
                    }
                }
            }
            else
            {
                // Extensions other than .exe and .msi start no process.
                result.Outcome = Outcome.Failed;
            }
            // The status is the only failure signal, set either by the catch blocks above or by
            // InstallExited for an exit code that does not count as success.
            if(install.Status == InstallStatus.InstallFailed)
            {
                result.Outcome = Outcome.Failed;
            }
            return result;
        }

        /// <summary>
        /// Writes the full command line to a batch file in LocalLocation and runs it, first through
        /// ImpersonationHelper and, if that reports false, directly with Process.
        /// </summary>
        private static async Task<RulesetResult> InstallInteractively(Install install)
        {
            var result = new RulesetResult{ Outcome = Outcome.Success};
            // Log that we are about to call launch to install Install
            _logger.Debug(new LogMessage
            {
                Message = "Interactively installing " + install.LocalLocation,
                MethodBase = MethodBase.GetCurrentMethod()
            });
            // The out argument of ImpersonationHelper.InstallInteractively always overwrites this
            // starting value.
            int exitCode = 1;
            var fileName = install.InstallerName;
            var arguments = install.InteractiveCommandArgs;
            string fileNameExtension = Path.GetExtension(install.InstallerName);
            // MSI packages become an msiexec /i call with the full package path, for example
            // C:\Windows\System32\msiexec.exe /i "C:\Temp\App\setup.msi" followed by
            // InteractiveCommandArgs; other installers keep their name as given, relative to the
            // working directory.
            if(fileNameExtension == ".msi")
            {
                fileName = "C:\\Windows\\System32\\msiexec.exe";
                string installerPath = Path.Combine(install.LocalLocation, install.InstallerName);
                arguments = "/i \"" + installerPath + "\" " + install.InteractiveCommandArgs;
            }

            string strCmdLine = string.Empty;
            // Joins the folder and the batch file name with exactly one backslash, so C:\Temp\App
            // and C:\Temp\App\ give the same path.
            string _manInstallFileName = install.LocalLocation.EndsWith("\\") ? install.LocalLocation + Constants.File.ManualInstallBatchFileName : install.LocalLocation +"\\"+ Constants.File.ManualInstallBatchFileName;

            // Overwrites any earlier batch file; ASCII encoding turns non-ASCII characters in
            // paths or arguments into question marks.
            using(var file = new StreamWriter(_manInstallFileName, false, Encoding.ASCII))
            {
                try
                {
                    // Quotes the program only when it contains a space; the arguments are appended
                    // unquoted, exactly as configured.
                    strCmdLine = (fileName.Contains(" ") ? "\"" + fileName + "\"" : fileName);
                    strCmdLine += " " + arguments;
                    file.WriteLine(strCmdLine);
                    file.Close();
                }
                catch(Exception)
                {
                }
            }

            // With no extension, such as a bare command name, the command line itself, arguments
            // included, becomes FileName instead of the batch file.
            if(fileNameExtension == "")
            {
                _manInstallFileName = strCmdLine;
            }

            var procStartInfo = new ProcessStartInfo
            {
                FileName = _manInstallFileName,
                Arguments = "",
                WorkingDirectory = install.LocalLocation,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            //Verify correct information is logged (i.e not an empty string being passed to executable load)
            _logger.Info(new LogMessage
            {
                Message =
                    "Interactively executing ' " + procStartInfo.FileName + " " + procStartInfo.Arguments + "'" +					" in working folder '" + procStartInfo.WorkingDirectory + "'",
                MethodBase = MethodBase.GetCurrentMethod()
            });

            // ImpersonationHelper gets the same start info first; the process is started here only
            // when it returns false, and this fallback waits without a timeout.
            if(!ImpersonationHelper.InstallInteractively(procStartInfo, out exitCode, _logger))
            {
                using(Process process = new Process())
                {
                    process.StartInfo = procStartInfo;
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }

            // Shared with the silent path, so both report success and the need for a reboot in the
            // same way.
            await InstallExited(exitCode, install).ConfigureAwait(false);
            if(install.Status == InstallStatus.InstallFailed)
            {
                result.Outcome = Outcome.Failed;
            }
            return result;
        }

        /// <summary>
        /// Exit codes 0 and 3010 count as success, and 3010 also sets IsRebootNeeded; any other
        /// code, such as 1, sets InstallFailed.
        /// </summary>
        private static async Task InstallExited(int exitCode, Install install)
        {
            if(exitCode == 0 || exitCode == 3010)
            {
                install.Status = InstallStatus.Installed;
                if(exitCode == 3010) // Reboot required
                {
                    install.IsRebootNeeded = true;
                    _logger.Info(new LogMessage
                    {
                        Message = "Reboot required for " + install.InstallerName,
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }
                // if install successful delete the directories
                try
                {
                    // On success the install folder, which holds the download and any unzipped
                    // files, is removed through SafeDeleteDirectory; an error here is only logged
                    // and the status stays Installed.
                    if(Directory.Exists(install.LocalLocation))
                    {
                        install.LocalLocation.SafeDeleteDirectory(true);
                    }
                }
                catch(Exception e)
                {
                    _logger.Error(new LogMessage
                    {
                        CmpName = LocalSettings.InstallManagerError,
                        ErrCode = "INSTMGR-238",
                        ErrId = Guid.NewGuid().ToString(),
                        ExceptionList = e.GetInnerExceptionMessages().ToList(),
                        Message = "InstallExited: " + install.InstallerName,
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }

                _logger.Info(new LogMessage
                {
                    Message = "Successfully installed " + install.InstallerName,
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
            else //Failed
            {
                // The reboot flag and the folder are left unchanged, so the downloaded files
                // remain in LocalLocation.
                install.Status = InstallStatus.InstallFailed;
                _logger.Info(new LogMessage
                {
                    Message = "Failed to install " + install.InstallerName,
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Substitutes three placeholders in InstallerName, SilentCommandArgs and
        /// InteractiveCommandArgs; all three must be non-null, because IndexOf is called on each of
        /// them.
        /// </summary>
        private static async Task ReplacePlaceholders(Install install)
        {
            // Results are written back by position, and index 0, the installer name, is handled
            // differently in the loop.
            string[] arr = {install.InstallerName, install.SilentCommandArgs, install.InteractiveCommandArgs};
            for(byte i = 0; i < arr.Length; i++)
            {
                if(arr[i].IndexOf("{$DestinationFolder}") != -1)
                {
                    // The installer name drops the folder placeholder instead of expanding it,
                    // because it is resolved against LocalLocation later:
                    // {$DestinationFolder}\setup.exe becomes \setup.exe, then setup.exe after the
                    // strip below. In the arguments, /log={$DestinationFolder}\i.log with
                    // C:\Temp\App becomes /log=C:\Temp\App\i.log.
                    if(i == 0)
                    {
                        arr[i] = arr[i].Replace("{$DestinationFolder}", "");
                    }
                    else
                    {
                        arr[i] = arr[i].Replace("{$DestinationFolder}", install.LocalLocation);
                    }
                }

                if(arr[i].IndexOf("{$DestinationFile}") != -1)
                {
                    // Expands to the downloaded file name only, without its folder.
                    arr[i] = arr[i].Replace("{$DestinationFile}", install.DownloadFileName);
                }

                if(arr[i].IndexOf("{$SerialKey}") != -1)
                {
                    // Takes the current LicenseKey, which an earlier custom script may already
                    // have rewritten through RemoveColons.
                    arr[i] = arr[i].Replace("{$SerialKey}", install.LicenseKey);
                }
            }

            install.InstallerName = arr[0];
            install.SilentCommandArgs = arr[1];
            install.InteractiveCommandArgs = arr[2];

            // The folder placeholder can leave a leading backslash behind; stripping it keeps
            // Path.Combine from discarding LocalLocation.
            if(install.InstallerName.StartsWith("\\"))
            {
                install.InstallerName = install.InstallerName.Remove(0, 1);
            }
        }

        /// <summary>
        /// Returns true when the script is blank after directive handling or exits with code 0; a
        /// non-zero exit or any exception, including one from HandleCustomCommands, returns false.
        /// </summary>
        private static async Task<bool> ExecuteCustomScript(Install install)
        {
            _logger.Info(new LogMessage
            {
                Message = "Executing custom script for " + install.InstallerName,
                MethodBase = MethodBase.GetCurrentMethod()
            });

            try
            {
                //Hande customer to the Platform Events more commands
                HandleCustomCommands(install);

                // A script made only of CirrusHost directives is blank at this point and never
                // runs, although its flags have already been applied.
                if(install.CustomScript.Trim() == string.Empty)
                {
                    return true;
                }

                // Uses a fixed file name in the install folder, overwritten on each run and
                // deleted after the script exits.
                string script_filename = Path.Combine(install.LocalLocation, "script.vbs");
                using(var file = new StreamWriter(script_filename, false, Encoding.ASCII))
                {
                    file.WriteLine(install.CustomScript);
                    file.Close();
                }

                // Wraps the path in double quotes so a folder containing spaces reaches cscript as
                // a single argument.
                string spath = script_filename.Insert(0, "\"");
                spath = spath.Insert(spath.Length, "\"");
                int exitCode = 0;
                // //B runs cscript in batch mode, which suppresses prompts, and //Nologo omits the
                // banner; WaitForExit below has no timeout.
                var pProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(Environment.SystemDirectory, "cscript.exe"),
                        WorkingDirectory = install.LocalLocation,
                        Arguments = "//B //Nologo " + spath,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                pProcess.Start();
                pProcess.WaitForExit();
                exitCode = pProcess.ExitCode;
                pProcess.Close();

                // The file is deleted before the exit code is checked, so a script that ran leaves
                // no script.vbs behind.
                script_filename.SafeDeleteFile();
                if(exitCode != 0)
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.InstallManagerError,
                    ErrCode = "INSTMGR-239",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    Message = "Custom Script Error: " + install.InstallerName,
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes CirrusHost directives from the VBScript before it runs: two true/false settings
        /// are applied to the install or to the static flag and cut from the text, and each
        /// CirrusHost.LicenseKey token is replaced with the key.
        /// </summary>
        private static void HandleCustomCommands(Install install)
        {
            if(install.CustomScript.EndsWith(":")) // Remove trailing colon to avoid VBScript syntax error
            {
                install.CustomScript = install.CustomScript.Remove(install.CustomScript.Length - 1);
            }

            //Setting ForceReboot to true for the whole CS
            var pattern = @"(?<=CirrusHost.ForceReboot = )(true|false)";

            // The look-behind needs exactly one space on each side of the equals sign and a
            // lower-case true or false. Each Groups entry holds the same word, so the flag follows
            // it, and with several directives the last one wins: CirrusHost.ForceReboot = true
            // sets IsRebootNeeded.
            var matches = Regex.Matches(install.CustomScript, pattern);
            foreach(Match match in matches)
            {
                foreach(var v in match.Groups)
                {
                    if(((Group)v).Value.Contains("true"))
                    {
                        install.IsRebootNeeded = true;
                    }
                    else
                    {
                        install.IsRebootNeeded = false;
                    }
                }

                // Only the directive text is removed; anything else on the same line stays in the
                // script.
                install.CustomScript = install.CustomScript.Replace("CirrusHost.ForceReboot = " + match.Value, "");
            }

            //Skipping Reg keys confirmation
            pattern = @"(?<=CirrusHost.SkipRegKeyConfirmation = )(true|false)";

            // Parsed the same way as ForceReboot, but the result goes to the static field shared
            // by all installs.
            matches = Regex.Matches(install.CustomScript, pattern);
            foreach(Match match in matches)
            {
                foreach(var v in match.Groups)
                {
                    if(((Group)v).Value.Contains("true"))
                    {
                        _skipRegKeyConfirmation = true;
                    }
                    else
                    {
                        _skipRegKeyConfirmation = false;
                    }
                }

                install.CustomScript =
                    install.CustomScript.Replace("CirrusHost.SkipRegKeyConfirmation = " + match.Value, "");
            }

            //Replacing license
            pattern = @"CirrusHost.LicenseKey";
            // Runs before the token replacement, so a key containing colons is inserted in its
            // escaped VBScript form.
            RemoveColons(install);
            matches = Regex.Matches(install.CustomScript, pattern);
            foreach(Match match in matches)
            {
                // The first Replace swaps every occurrence at once; a key without a colon is
                // inserted as it is, without quotes.
                install.CustomScript = install.CustomScript.Replace(match.Value, install.LicenseKey);
            }
        }

        /// <summary>
        /// Turns a key containing colons into a VBScript string expression that rebuilds each colon
        /// with Chr(58): AB:CD becomes "AB" &amp; Chr(58) &amp; "CD". The result is written back to
        /// install.LicenseKey, a key without a colon is left unchanged, and a null key throws here.
        /// </summary>
        private static void RemoveColons(Install install)
        {
            if(install.LicenseKey.Contains(":"))
            {
                install.LicenseKey = install.LicenseKey.Insert(0, "\"");
                install.LicenseKey = install.LicenseKey.Insert(install.LicenseKey.Length, "\"");
                install.LicenseKey = install.LicenseKey.Replace(":", "\" & Chr(58) & \"");
            }
        }
    }
}
