/*
 * Finds plug-ins through MEF, then creates and registers them once, on first need, and runs a
 * named task or switches a named plug-in on or off. Every public method goes through GetPlugins,
 * whose cached list is shared under a lock. Each plug-in call returns a task, which runs on the
 * thread pool and is waited on synchronously. SyncExecute, EnablePlugin and DisablePlugin catch
 * every exception and log it through the optional Logger. SyncExecute turns a failure into a
 * RulesetResult, and the other two only log it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.WinSvc.Plugins;
using static Torritix.D3.Core.Constants;

namespace Torritix.D3.WinSvc.PluginManager
{
    /// <summary>
    /// Runs the MEF-exported plug-ins in this process. Each plug-in is created and registered on
    /// first use; one that fails to load is logged and left out.
    /// </summary>
    [Export(typeof(ILoader))]
    public class Loader : ILoader
    {
        private readonly object _lock = new object();
        /// <summary>
        /// This stays null until the first GetPlugins call and is then fixed for the process, so a
        /// later recomposition of PluginExports does not change which plug-ins run.
        /// </summary>
        private List<Plugin> _plugins;

        [ImportMany(typeof(Plugin), AllowRecomposition = true)]
        public IEnumerable<Lazy<Plugin>> PluginExports { get; set; }

        /// <summary>
        /// With AllowDefault, Logger stays null when no logger is exported, which is why every log
        /// call uses ?.
        /// </summary>
        [Import(AllowDefault = true)]
        public IWin32Logging Logger { get; set; }

        public void RegisterPlugins() => GetPlugins();

        public RulesetResult SyncExecute(string pluginFullName, string taskFullName, PluginContext context = null)
        {
            try
            {
                // The name must match exactly, including case, while Run ignores case. So
                // "A.B.Foo" asked for as "a.b.foo" gives PluginDoesNotExist here but is found by
                // EnablePlugin.
                var plugin = GetPlugins().FirstOrDefault(p => p.Name == pluginFullName);
                // A missing plug-in and a plug-in with null Tasks both leave task null.
                var task = plugin?.Tasks?.FirstOrDefault(t => t.Name == taskFullName);
                if (task == null)
                {
                    Logger?.Warn(new LogMessage { Message = $"Plugin {pluginFullName} with task {taskFullName} does not exist", MethodBase = MethodBase.GetCurrentMethod() });
                    return new RulesetResult(Outcome.PluginDoesNotExist);
                }

                // Run on the pool so a caller's synchronisation context cannot deadlock the wait.
                return Task.Run(() => task.Execute(context)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the logged messages come from the plug-in.
                LogError(e, $"Error executing {taskFullName} of {pluginFullName}");
                return new RulesetResult(Outcome.TechnicalError);
            }
        }

        public void EnablePlugin(string pluginFullName) => Run(pluginFullName, p => p.Enable(pluginFullName));

        public void DisablePlugin(string pluginFullName) => Run(pluginFullName, p => p.Disable(pluginFullName));

        /// <summary>
        /// The caller gets no sign of a missing plug-in or a failure; both only reach the log.
        /// </summary>
        private void Run(string pluginFullName, Func<Plugin, Task> action)
        {
            try
            {
                var plugin = GetPlugins().FirstOrDefault(p => p.Name.Equals(pluginFullName, StringComparison.OrdinalIgnoreCase));
                if (plugin == null)
                {
                    Logger?.Warn(new LogMessage { Message = $"Plugin {pluginFullName} does not exist", MethodBase = MethodBase.GetCurrentMethod() });
                    return;
                }

                Task.Run(() => action(plugin)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                LogError(e, $"Error changing state of {pluginFullName}");
            }
        }

        private List<Plugin> GetPlugins()
        {
            lock (_lock)
            {
                if (_plugins != null)
                    return _plugins;

                var plugins = new List<Plugin>();
                foreach (var export in PluginExports ?? Enumerable.Empty<Lazy<Plugin>>())
                {
                    Plugin plugin;
                    try
                    {
                        // Reading Value constructs the export. One that throws is skipped and
                        // never retried, because the list is cached.
                        plugin = export.Value;
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Error loading a plugin");
                        continue;
                    }

                    // The plug-in is added before Register runs, so one whose registration fails
                    // can still be run or enabled.
                    plugins.Add(plugin);
                    try
                    {
                        Task.Run(() => plugin.Register()).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        LogError(e, $"Error registering {plugin.Name}");
                    }
                }

                _plugins = plugins;
                return _plugins;
            }
        }

        private void LogError(Exception e, string message)
        {
            Logger?.Error(new LogMessage
            {
                CmpName = LocalSettings.SyncExecuteError,
                ErrCode = "LOADER-450",
                ErrId = Guid.NewGuid().ToString(),
                ExceptionList = e.GetInnerExceptionMessages().ToList(),
                Message = message,
                MethodBase = MethodBase.GetCurrentMethod()
            });
        }
    }
}
