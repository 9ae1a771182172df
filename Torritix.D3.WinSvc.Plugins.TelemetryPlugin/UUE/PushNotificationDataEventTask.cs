/*
 * Turns a push-notification click reported through the plugin context into a notification event
 * for the monitor contract. The default configuration sets no execution interval. Each run reads
 * NotificationType and ClickOn from the context parameters, maps the type to a monitor event name
 * and sends one click record. Unknown types are only logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Utilities;
using Torritix.Enterprise.Client.Framework.Contract.Monitor;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin.UUE
{
    public sealed class PushNotificationDataEventTask : PluginTask
    {
        private readonly ILog _log;

        /// <summary>
        /// Maps notification types to monitor event names, with several types sharing
        /// purchasedApps.setUp; a type not listed here sends nothing.
        /// </summary>
        private Dictionary<string, string> _TypeToEventName = new Dictionary<string, string>
        {
            {"AutoDownloadStarted", "purchasedApps.autoDownloadStart"},
            {"AutoDownloadCompleted", "purchasedApps.autoDownloadComplete"},
            {"AutoDownloadFailed", "purchasedApps.setUp"},
            {"FirstEntitlementNotification", "purchasedApps.setUp"},
            {"SecondEntitlementNotification", "purchasedApps.setUp"},
            {"ThirdEntitlementNotification", "purchasedApps.setUp"}
        };

        [ImportingConstructor]
        public PushNotificationDataEventTask(IClientDataRepository repository, ILog log) : base(repository, log)
        {
            DefaultConfiguration.MessageTemplate = MessageTemplate.PushNotificationDataEvent;
            DefaultConfiguration.ExecutingInterval = null;
            _log = log;
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            var result = new RulesetResult { Outcome = RuleOutcomes.Noncompliant };

            try
            {
                var monitor = TelemetryUtility.GetInstance<IMonitor>();
                // The context defaults to null, and a null context throws here; the catch only
                // logs it.
                var notificationType = (string)context.Parameters["NotificationType"];
                var clickOn = (string)context.Parameters["ClickOn"];

                _log?.Debug($"PushNotificationDataEventTask - ExecuteTask - notificationType: {notificationType}, clickOn: {clickOn}");
                if (_TypeToEventName.TryGetValue(notificationType, out var eventName))
                {
                    // One timestamp is used for both DisplayedTime and EventTime so the two match
                    // exactly.
                    var dateTimeNow = DateTime.UtcNow;
                    var notificationData = new NotificationData
                    {
                        Name = eventName,
                        Number = 1,
                        Enabled = true,
                        Displayed = true,
                        ClickOn = clickOn,
                        Event = "click",
                        OpenTo = AppOpenTo.MyPurchase,
                        DisplayedTime = dateTimeNow,
                        EventTime = dateTimeNow
                    };
                    // sentResult is only logged; the returned outcome stays Noncompliant whether
                    // or not the push succeeded.
                    var sentResult = monitor.PushNotificationEventData(notificationData);
                    _log?.Debug( $"{nameof(PushNotificationDataEventTask)} - {nameof(ExecuteTask)} - sentResult: {sentResult}");
                    return result;
                }
                _log?.Debug($"PushNotificationDataEventTask - ExecuteTask - Unknown notificationType: {notificationType}");
            }
            catch (Exception e)
            {
                _log?.Error(e, $"PushNotificationDataEventTask - ExecuteTask - {e.Message}");
            }

            return result;
        }
    }
}
