/*
 * Exports a MEF plugin whose only task soft-deletes notifications that have a DisplayedOn value.
 * The plugin's constructor builds one NotificationPluginTask that shares its injected repository
 * and logger. ExecuteTask delegates to ArchiveNotifications, which saves each matching
 * notification back through the repository, one at a time.
 */
using System.ComponentModel.Composition;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Plugins;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Models;
using System.Linq;
using System.Reflection;

namespace Torritix.D3.WinSvc.Plugins.NotificationPlugin
{
    [Export(typeof(Plugin))]
    public sealed class NotificationPlugin : Plugin
    {
        #region NotificationPlugin
        #region Constructor
        [ImportingConstructor]
        public NotificationPlugin(IClientDataRepository repository, IWin32Logging logger)
            : base(repository, logger)
        {
            // The task list has exactly one entry, so running this plugin runs only the archiving
            // task.
            Tasks = new List<PluginTask> { new NotificationPluginTask(repository, logger) };
        }
        #endregion        
        #endregion
    }
    public sealed class NotificationPluginTask : PluginTask
    {
        #region Constructor

        [ImportingConstructor]
        public NotificationPluginTask(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {
        }
        #endregion

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            var result = new RulesetResult
            {
                Outcome = Outcome.Passed
            };
            // The outcome of ArchiveNotifications is returned.
            result = await ArchiveNotifications();
            return result;
        }

        #region Public Methods
        public async Task<RulesetResult> ArchiveNotifications()
        {
            var result = new RulesetResult
            {
                Outcome = Outcome.Passed
            };
            try
            {
                Logger.Info(new LogMessage { Message = $"Notification Plugin Starting ArchiveNotifications", MethodBase = MethodBase.GetCurrentMethod() });
                // Notifications with a null DisplayedOn are skipped, so items never shown stay
                // untouched.
                var dbNotification = (await Repository.SelectAsync<Notification>()).Where(n => n.DisplayedOn != null);
                foreach (var notification in dbNotification)
                {
                    // DateTime.Now records local time, not UTC.
                    notification.DeleteDate = DateTime.Now;
                    notification.IsDeleted = true;
                    // Each update is awaited before the next starts, so saves happen in sequence.
                    await Repository.UpdateAsync(notification).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                result.Outcome = Outcome.Failed;
                Logger.Error(new LogMessage { Message = "Notification Plugin ArchiveNotifications failed", ExceptionList = e.GetInnerExceptionMessages().ToList(), MethodBase = MethodBase.GetCurrentMethod() });
            }
            return result;
        }
        #endregion
    }
}
