namespace Torritix.D3.WinSvc
{
    using System;
    using System.ServiceProcess;

    using Torritix.D3.Core.Logging;
    using Torritix.D3.WinSvc.Controller;

    /// <summary>
    ///     Program class
    /// </summary>
    internal static class Program
    {
        /// <summary>
        ///     Service manager entry point
        /// </summary>
        private static void Main()
        {
            // If running as console application, just run it and exit when done.
            if (Environment.UserInteractive)
            {
                // Environment.UserInteractive is true when launched from a desktop session, so the
                // service is constructed directly instead of through ServiceBase.Run, which would
                // fail outside the service manager.
                Service service = new Service();
                // Starts and then stops the service in one call, so the process exits when this
                // returns; null means no start arguments.
                service.DebugStartupAndStop(null);
            }
            else
            {
                // Otherwise assume we are running as a Windows service.
                ServiceBase.Run(new ServiceBase[] { new Service() });
            }
        }
    }
}
