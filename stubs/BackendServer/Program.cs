// Stand-in for the maker's back-end servers: starts StandInServer on 127.0.0.1:<port> with its data folder.
using System;
using System.IO;
using System.Threading;

namespace BackendServer
{
    public static class Program
    {
        /// <summary>
        /// BackendServer.exe &lt;port&gt; [data folder]. The data folder defaults to data/ beside the exe.
        /// Runs until Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: mono BackendServer.exe <port> [data folder]");
                return 2;
            }

            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };

            using (var server = new StandInServer(port, data, Console.Out))
            {
                server.Start();
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
