/*
 * Writes log entries through a Serilog file sink, one line per entry. Write sets up the logger on
 * first use, renders a LogMessage into one colon-separated line, maps the level to a short name
 * and attaches the process id; any other object is logged by its ToString, and null as null. The
 * logger is static, so every instance writes to the file that the last Init call configured.
 */
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Events;

namespace Torritix.D3.Core.Logging
{
    /// <summary>
    /// The HSA's Win32 logger: Serilog writing one line per entry to a daily file under
    /// Constants.File.LogPath.
    /// </summary>
    public class Win32Logging : SystemLoggingBase, IWin32Logging
    {
        private static ILogger _logger;

        public Win32Logging()
        {
            LogFilePath = Path.Combine(Constants.File.LogPath, Constants.File.AppName + ".log");
        }

        public string LogFilePath { get; set; }

        public void Init()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
            // shared: true lets several processes append to the same file. RollingInterval.Day
            // makes Serilog put the date into the file name and start a new file each day.
            _logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(LogFilePath, rollingInterval: RollingInterval.Day, shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{ProcessId}] {LevelName,-5:l} {Message:lj}{NewLine}")
                .CreateLogger();
        }

        public override void Write(LogEventLevel logLevel, object objectContext)
        {
            if (_logger == null)
            {
                Init();
            }

            var text = objectContext is LogMessage log ? Render(log) : objectContext?.ToString();
            // Information and Warning become INFO and WARN. Other levels use the upper-cased enum
            // name, for example ERROR or VERBOSE, and the template's {LevelName,-5} pads shorter
            // names to five characters.
            var levelName = logLevel == LogEventLevel.Information ? "INFO" : logLevel == LogEventLevel.Warning ? "WARN" : logLevel.ToString().ToUpperInvariant();
            // The text goes in as the {Text} property rather than as the template, so braces in a
            // message are not parsed as placeholders.
            _logger.ForContext("ProcessId", System.Diagnostics.Process.GetCurrentProcess().Id).ForContext("LevelName", levelName).Write(logLevel, "{Text}", text);
        }

        private static string Render(LogMessage log)
        {
            var parts = new[]
            {
                log.CmpName, log.ErrCode, log.ErrId,
                log.MethodBase == null ? null : log.MethodBase.DeclaringType?.Name + "." + log.MethodBase.Name,
                log.Message,
                log.MessageFields == null || log.MessageFields.Count == 0 ? null : string.Join(", ", log.MessageFields.Select(f => f.Key + "=" + f.Value)),
                log.ExceptionList == null || log.ExceptionList.Count == 0 ? null : string.Join(" | ", log.ExceptionList)
            };
            // Empty parts are dropped before joining. For example, with only ErrCode "E1" and
            // Message "x" set, the result is "E1 : x".
            return string.Join(" : ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }
}
