using Torritix.D3.Core.Common;

namespace Torritix.D3.WinSvc.PluginManager
{
    /// <summary>
    /// Runs plug-in tasks and switches plug-ins on and off; plug-ins and tasks are named by full
    /// type name.
    /// </summary>
    public interface ILoader
    {
        /// <summary>
        /// Registers every plug-in (once per process) so their rows exist before a schedule is read.
        /// </summary>
        void RegisterPlugins();

        /// <summary>
        /// Runs the task synchronously. An unknown plug-in or task gives Outcome.PluginDoesNotExist.
        /// </summary>
        RulesetResult SyncExecute(string pluginFullName, string taskFullName, PluginContext context = null);

        void EnablePlugin(string pluginFullName);

        void DisablePlugin(string pluginFullName);
    }
}
