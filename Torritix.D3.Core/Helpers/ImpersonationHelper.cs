using System;
using System.Diagnostics;
using System.Linq;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Runs work as the signed-in console user. Under Mono the service runs as that user itself
    /// (there is no session token to take), so the work runs in the service's own identity.
    /// </summary>
    public static class ImpersonationHelper
    {
        /// <summary>
        /// Runs the action as the signed-in user; false when it threw.
        /// </summary>
        public static bool RunImpersonated(Action action, string actionName)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteEvent($"RunImpersonated {actionName} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Starts the process as the signed-in user and waits for it; false when it could not be
        /// started.
        /// </summary>
        public static bool InstallInteractively(ProcessStartInfo startInfo, out int exitCode, IWin32Logging logger)
        {
            exitCode = -1;
            try
            {
                startInfo.UseShellExecute = false;
                // MONO_IOMAP does not reach the child's working directory: a Windows path's
                // backslashes become the platform's separator here.
                if (!string.IsNullOrEmpty(startInfo.WorkingDirectory))
                    startInfo.WorkingDirectory = startInfo.WorkingDirectory.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                // No cmd.exe here: a batch file's command line is started directly, its program
                // looked up in the working directory first, as cmd.exe does.
                var extension = System.IO.Path.GetExtension(startInfo.FileName).ToLowerInvariant();
                if ((extension == ".cmd" || extension == ".bat") && Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var line = System.IO.File.ReadAllLines(startInfo.FileName).Select(l => l.Trim()).First(l => l.Length > 0);
                    var start = line.StartsWith("\"") ? 1 : 0;
                    var end = line.IndexOf(start == 1 ? '"' : ' ', start);
                    end = end < 0 ? line.Length : end;
                    var program = line.Substring(start, end - start);
                    var local = System.IO.Path.Combine(startInfo.WorkingDirectory ?? string.Empty, program);
                    startInfo.FileName = System.IO.File.Exists(local) ? local : program;
                    startInfo.Arguments = line.Substring(Math.Min(line.Length, end + 1)).Trim();
                }
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                return true;
            }
            catch (Exception ex)
            {
                logger?.Error(new LogMessage { Message = $"InstallInteractively {startInfo.FileName} failed: {ex.Message}", MethodBase = System.Reflection.MethodBase.GetCurrentMethod() });
                return false;
            }
        }

        public static string GetLoggedInUser()
        {
            return Environment.UserName;
        }
    }
}
