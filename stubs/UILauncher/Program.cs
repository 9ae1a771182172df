// Stand-in for the host-side UI launcher (Torritix.D3.WinSvc.UILauncher.exe), which creates the UWP client's shortcut, shows its toast and deletes the shortcut on the desktop. There is no desktop here: each start appends "<time> <verb>" to Torritix.D3.WinSvc.UILauncher.log beside the program and exits 0.
using System;
using System.IO;

namespace UILauncher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torritix.D3.WinSvc.UILauncher.log"), $"{DateTime.Now:o} {string.Join(" ", args)}{Environment.NewLine}");
            return 0;
        }
    }
}
