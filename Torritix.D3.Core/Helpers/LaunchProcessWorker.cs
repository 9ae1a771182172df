/*
 * Stops every running process with the given name, then starts the given command with no shell and
 * no window, and blocks until that command exits. Because the class derives from
 * MarshalByRefObject, it can be created inside another application domain and called through a
 * proxy. Its constructor logs unhandled exceptions raised in the domain where it is built.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Extensions;

namespace Torritix.D3.Core.Helpers
{
    public class LaunchProcessWorker : MarshalByRefObject
    {
        private readonly Win32Logging _logger = new Win32Logging();

        public LaunchProcessWorker()
        {
            // The handler is attached to whichever domain constructs the worker, and each new
            // instance adds another handler there.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
        }

        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger.Debug(
                new LogMessage()
                {
                    Message = " UnhandledException caught in domain....",
                    MethodBase = System.Reflection.MethodBase.GetCurrentMethod()
                });
        }

        public void Execute(IsolatedProcessParameters parameters)
        {
            var pi = new ProcessStartInfo(parameters.Command, parameters.Args);
            // The name is matched without a path or extension, and an empty result simply skips
            // the kill loop.
            var processes = Process.GetProcessesByName(parameters.ProcessName);
            if (processes.Length != 0)
                foreach (var pr in processes)
                    using (pr)
                    {
                        // One that exited since the listing, or that cannot be stopped, does not
                        // keep Command from starting.
                        try { pr.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                    }
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;
            // Process.Start may return null, hence the null-conditional call. When it does not,
            // WaitForExit holds the caller, even across the domain boundary, until the started
            // program ends.
            using (var started = Process.Start(pi))
                started?.WaitForExit();
        }
    }
}
