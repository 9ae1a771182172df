/*
 * Collects the state of purchased-app entitlements and recorded errors from the client repository,
 * packs them into one JSON event and sends it as a scalar telemetry event. ExecuteTask calls
 * CreateJsonEvent, which builds the header and then runs FulfillPurchasedAppData and
 * FulfillErrorData to fill the payload lists. The result of the send decides what is persisted: on
 * success the task's stored state becomes Executed. On failure or any caught exception, the
 * configured interval drops from 30 days to 1 day. ShouldRun reads that stored state back to
 * decide whether the task runs.
 */
using Torritix.Client.Framework.Common;
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using Torritix.D3.Repository;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.D3.Core.Models;
using Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Utilities;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry.JsonEvents;
using System.Linq;
using Torritix.D3.WinSvc.Plugins.TelemetryPlugin.JsonEvents;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin.UUE
{
    public sealed class PurchasedAppsFulfillmentTask : PluginTask
    {
        private readonly ILog _log;

        /// <summary>
        /// The defaults set the message template and a 30-day interval expressed in minutes, which
        /// is 43200.
        /// </summary>
        public PurchasedAppsFulfillmentTask(IClientDataRepository repository, ILog log) : base(repository, log)
        {
            DefaultConfiguration.MessageTemplate = MessageTemplate.PurchasedAppsFulfillment;
            DefaultConfiguration.ExecutingInterval = TimeSpan.FromDays(30).TotalMinutes;
            _log = log;
        }

        /// <summary>
        /// Used as the tag of the scalar event that carries the serialized JSON.
        /// </summary>
        private const string EventTag = "PurchasedAppsFulfillment";

        protected override async System.Threading.Tasks.Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // The returned outcome is Noncompliant on every path; only sentResult decides what
            // gets persisted.
            var result = new RulesetResult { Outcome = RuleOutcomes.Noncompliant };

            var sentResult = false;

            try
            {
                var telemetry = TelemetryUtility.GetInstance<ITelemetry>();

                // Any exception while building, serializing or sending is caught below and leaves
                // sentResult false.
                var json = (await CreateJsonEvent()).Serialize(false);

                _log?.Debug($"PurchasedAppsFulfillmentTask - ExecuteTask - PurchasedAppsFulfillmentJson: {json}");

                var scalarEvent = new ScalarEvent(new EventTag(EventTag), new EventValue(json));
                sentResult = telemetry.Send(scalarEvent);
            }
            catch (Exception e)
            {
                _log?.Error(e, $"PurchasedAppsFulfillmentTask - ExecuteTask - {e.Message}");
            }
            finally
            {
                // The finally block runs after success and after a caught exception alike, so
                // every run persists either the Executed state or a one-day retry interval (1440
                // minutes).
                Log?.Info($"PurchasedAppsFulfillmentTask - ExecuteTask - Send telemetry result: {sentResult}");
                if (sentResult)
                    await UpdateTaskState(PluginTaskState.Executed);
                else
                    await UpdateTaskExecutingInterval(TimeSpan.FromDays(1).TotalMinutes);
            }

            return result;
        }

        public override async Task<RuleOutcomes> ShouldRun()
        {
            // Finds this task's stored row by matching its Name against the runtime type's full
            // name. The task runs (Noncompliant) only while that row's State equals 0.
            var plugin = (await Repository.SelectAsync<Torritix.D3.Core.Models.PluginTask>()).FirstOrDefault(t => t.Name == GetType().FullName?.Trim());
            var shouldRun = plugin.State == 0;
            _log?.Debug($"PurchasedAppsFulfillmentTask - ShouldRun - shouldRun: {shouldRun}");

            return shouldRun ? RuleOutcomes.Noncompliant : RuleOutcomes.Compliant;
        }

        private async Task UpdateTaskState(PluginTaskState state)
        {
            // Looks up the same row by type name and writes the new state back through the
            // repository.
            var task = (await Repository.SelectAsync<Torritix.D3.Core.Models.PluginTask>()).FirstOrDefault(t => t.Name == GetType().FullName?.Trim());
            task.State = state;
            await Repository.UpdateAsync(task);
        }

        private async Task UpdateTaskExecutingInterval(double interval)
        {
            var pluginTasks = await Repository.SelectAsync<Torritix.D3.Core.Models.PluginTask>();
            var task = pluginTasks.FirstOrDefault(t => t.Name == GetType().FullName?.Trim());
            // The interval is stored on the configuration record that the task row points to
            // through ConfigurationId, not on the task row itself.
            var taskConfiguration = (await Repository.SelectAsync<PluginTaskConfiguration>().ConfigureAwait(false))
                .Where(c => c.Id == task.ConfigurationId).FirstOrDefault();

            taskConfiguration.ExecutingInterval = interval;
            Repository.Update(taskConfiguration);
        }

        private async Task<JsonEvent> CreateJsonEvent()
        {
            var oobeTime = TelemetryUtility.GetOobeTimeForTelemetry(_log);
            var applications = await Repository.SelectAsync<Application>();
            // The helper returns DateTime.MinValue when no OOBE time is found, and that value is
            // sent as null. FirstServiceStartTime is taken from the InstallDate of the last
            // application row returned.
            var jsonEvent = new JsonEvent
            {
                Event = new JsonEventHeader
                {
                    Name = "Purchased apps fulfillment",
                    OobeTime = oobeTime == DateTime.MinValue ? (DateTime?)null : oobeTime,
                    FirstServiceStartTime = applications.Last().InstallDate
                },
                Data = new PurchasedApp()
            };

            var purchasedApp = jsonEvent.Data as PurchasedApp;

            // Apps are filled first, then errors; each error summary takes the header's
            // TelemetryVersion as its Version.
            await FulfillPurchasedAppData(purchasedApp);
            await FulfillErrorData(purchasedApp, jsonEvent.Event.TelemetryVersion);

            return jsonEvent;
        }

        private async Task FulfillPurchasedAppData(PurchasedApp purchasedApp)
        {
            var clientApplications = await Repository.SelectAsync<ClientApplication>();
            // The three filters split entitlements by status. Any status outside
            // ScheduledManualRedeeming, Installing, Guiding and Redeemed counts as downloadable,
            // the first and last of those count as redeemable, and the middle two count as
            // installable. Each entitlement therefore lands in exactly one set.
            var downloadableEntitlements = clientApplications.Where(entitlement => entitlement.ApplicationStatus != ClientApplicationStatus.ScheduledManualRedeeming
                    && entitlement.ApplicationStatus != ClientApplicationStatus.Installing
                    && entitlement.ApplicationStatus != ClientApplicationStatus.Guiding
                    && entitlement.ApplicationStatus != ClientApplicationStatus.Redeemed);
            var redeemableEntitlements = clientApplications.Where(entitlement => entitlement.ApplicationStatus == ClientApplicationStatus.ScheduledManualRedeeming
                    || entitlement.ApplicationStatus == ClientApplicationStatus.Redeemed);
            var installableEntitlements = clientApplications.Where(entitlement => entitlement.ApplicationStatus == ClientApplicationStatus.Installing
                    || entitlement.ApplicationStatus == ClientApplicationStatus.Guiding);

            // A single list holds all three kinds, in the order downloaded, redeemed, guided. The
            // cap at the end keeps only the first 20, so guided and then redeemed entries are the
            // first to be cut.
            var downloadedApps = new List<PurchasedAppDataBase>();
            foreach (var entitlement in downloadableEntitlements)
            {
                // FulFilled is true only when the application status is Completed.
                var app = new PurchasedAppDownloadableData
                {
                    Name = entitlement.Name,
                    EntitlementId = entitlement.MessageId.ToString(),
                    Type = PurchasedAppType.Downloaded,
                    FulFilled = entitlement.ApplicationStatus == ClientApplicationStatus.Completed,
                    FulFilledTime = entitlement.UpdateDate.Value
                };

                // The flags stay null when status is None. Completed sets success to true, Failed
                // sets it to false, and any other status leaves it null. Cancelled is flagged only
                // when the application itself is still Pending.
                if (entitlement.AutoDownloadStatus != ClientApplicationAutoDownloadStatus.None)
                {
                    if (entitlement.AutoDownloadStatus == ClientApplicationAutoDownloadStatus.Completed)
                    {
                        app.AutoDownloadSuccess = true;
                    }
                    else if (entitlement.AutoDownloadStatus == ClientApplicationAutoDownloadStatus.Failed)
                    {
                        app.AutoDownloadSuccess = false;
                    }

                    if (entitlement.ApplicationStatus == ClientApplicationStatus.Pending && entitlement.AutoDownloadStatus == ClientApplicationAutoDownloadStatus.Cancelled)
                    {
                        app.AutoDownloadCancelled = true;
                    }
                }

                downloadedApps.Add(app);
            }

            foreach (var entitlement in redeemableEntitlements)
            {
                // Only Redeemed counts as fulfilled; ScheduledManualRedeeming reports false.
                var app = new PurchasedAppDataBase
                {
                    Name = entitlement.Name,
                    EntitlementId = entitlement.MessageId.ToString(),
                    Type = PurchasedAppType.Redeemed,
                    FulFilled = entitlement.ApplicationStatus == ClientApplicationStatus.Redeemed,
                    FulFilledTime = entitlement.UpdateDate.Value
                };

                downloadedApps.Add(app);
            }

            foreach (var entitlement in installableEntitlements)
            {
                // Guiding counts as fulfilled here, while Installing does not.
                var app = new PurchasedAppDataBase
                {
                    Name = entitlement.Name,
                    EntitlementId = entitlement.MessageId.ToString(),
                    Type = PurchasedAppType.Guided,
                    FulFilled = entitlement.ApplicationStatus == ClientApplicationStatus.Guiding,
                    FulFilledTime = entitlement.UpdateDate.Value
                };

                downloadedApps.Add(app);
            }

            // With 25 collected entries this adds GetRange(0, 20); with 7 it adds all 7, and with
            // none it adds nothing.
            purchasedApp.PurchasedApps.AddRange(downloadedApps.GetRange(0, Math.Min(downloadedApps.Count, 20)));
        }

        private async Task FulfillErrorData(PurchasedApp purchasedApp, string telemetryVersion)
        {
            // Grouping by Code turns all errors sharing a code into one summary.
            var errorData = (await Repository.SelectAsync<Error>()).GroupBy(e => e.Code);

            var errorDatas = new List<ErrorData>();
            foreach (var error in errorData)
            {
                if (error.Any())
                {
                    // Sorting by CreateDate makes the first element the earliest occurrence, and
                    // its fields describe the group. For example, three errors with one code
                    // created at 1:00, 2:00 and 3:00 give FirstTime 1:00, LastTime 3:00 and Count
                    // 3.
                    var sortedByCreatedDate = error.OrderBy(e => e.CreateDate);
                    var firstError = sortedByCreatedDate.First();
                    errorDatas.Add(new ErrorData
                    {
                        Type = firstError.Type,
                        Severity = firstError.Severity,
                        Source = firstError.Source,
                        Code = firstError.Code,
                        Description = firstError.Description,
                        Count = error.Count(),
                        FirstTime = firstError.CreateDate.Value,
                        LastTime = sortedByCreatedDate.Last().CreateDate.Value,
                        Version = telemetryVersion
                    });
                }
            }

            // At most 10 summaries are added, in the order GroupBy first meets each code.
            purchasedApp.Errors.AddRange(errorDatas.GetRange(0, Math.Min(errorDatas.Count, 10)));
        }
    }
}
