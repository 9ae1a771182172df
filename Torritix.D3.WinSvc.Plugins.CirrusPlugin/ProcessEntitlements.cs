/*
 * Static helpers fetch entitlements from a fulfillment connection, turn them into a list of
 * pending digital downloads, and pick out which of those downloads are already installed. The
 * entitlements returned by GetEntitlements feed ProcessDownloads, which validates downloads
 * against them, and both lists then feed CheckForInstalledSoftware. GetEntitlements sets the
 * EntitlementCheckComplete registry setting, and ProcessDownloads reads and deletes
 * ForceEntitlementCheck. When GetEntitlements or ProcessDownloads fails, the exception is logged
 * and sent as a telemetry event carrying the newest client ID and version from the repository, and
 * the partial result is returned instead of throwing.
 */
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.CDA.Entitlement.Contracts.Enums;
using Torritix.CDA.Entitlement.Contracts.Models;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.DTOExtensions;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    /// <summary>
    /// Stateless apart from the shared logger, so every input (connection, repository, registry,
    /// telemetry sender) is passed into each call.
    /// </summary>
    public static class ProcessEntitlements
    {
        /// <summary>
        /// Shared by all three public methods for their error entries.
        /// </summary>
        private static readonly IWin32Logging _logger = new Win32Logging();

        /// <summary>
        /// Returns the entitlements that pass EntitlementDTOUtils.Validate. A null connection or a
        /// failed fetch is caught and gives null. If the failure comes after the fetch, the
        /// unfiltered list from the connection is returned. A null repository makes the catch block
        /// itself throw, so that exception reaches the caller.
        /// </summary>
        public static List<EntitlementDTO> GetEntitlements(IFulfillmentConnection connection, IPlatinumEventSender platinumEventSender, IClientDataRepository repository, IRegistryHelper registryHelper)
        {
            List<EntitlementDTO> entitlements = null;

            try
            {
                entitlements = connection.GetEntitlements();

                if (registryHelper != null)
                {
                    // Set after the fetch succeeds but before validation, so the check counts as
                    // complete even when the filter step then throws.
                    registryHelper.SaveSetting(RegistrySettings.EntitlementCheckComplete, 1);
                }

                // A null result from the connection stays null instead of becoming an empty list.
                entitlements = entitlements?.Where(DTOExtensions.EntitlementDTOUtils.Validate).ToList();
            }
            catch (Exception exc)
            {
                // The same tracking ID goes into the log entry and the telemetry event, so the two
                // can be matched up.
                string trackingId = Guid.NewGuid().ToString();

                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-302",
                    ErrId = trackingId,
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    Message = "Cirrus Plugin ProcessEntitlements exception:",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                // The newest rows by Id supply the version and device ID for telemetry; an empty
                // table leaves them null.
                Application application = repository.Select<Application>().OrderBy(x => x.Id).LastOrDefault();
                Guid? systemId = repository.Select<ClientConfiguration>().OrderBy(x => x.Id).LastOrDefault()?.DeviceIdentifier;
                string version = application?.Version;

                // Mirrors the log entry's fields. ClientId is null when no ClientConfiguration row
                // exists.
                var pluginContext = new PluginContext
                {
                    Parameters = new Dictionary<string, object>
                    {
                        { "WinSvcEventName", "ProcessEntitlementFailed" },
                        { "ClientId", systemId != null ? systemId.ToString() : null },
                        { "Version", version },
                        { "ComponentName", LocalSettings.CirrusPluginError},
                        { "ErrCode", "CRSPGN-302"},
                        { "EventTrackingCode", trackingId},
                        { "ExceptionList", exc.GetInnerExceptionMessages().ToList()},
                        { "Message", "Cirrus Plugin ProcessEntitlements exception:" },
                        { "MethodBase", MethodInfo.GetCurrentMethod() }
                    }
                };

                // Without a sender, the failure is only logged locally.
                if (platinumEventSender != null)
                {
                    platinumEventSender.SendEventTelemetryPlugin(pluginContext);
                }
            }

            return entitlements;
        }

        /// <summary>
        /// Works in two modes. With a downloadId, it requests the single matching entitlement and
        /// returns the pending list unfiltered. Without one, it filters the pending list against
        /// the entitlements and may run a one-off forced check. It starts from an empty list, which
        /// becomes null when the connection is null. An exception anywhere returns whatever was
        /// assigned by then.
        /// </summary>
        public static List<DigitalDownload> ProcessDownloads(List<EntitlementDTO> entitlements, IFulfillmentConnection connection, string downloadId, IEnumerable<ClientApplication> clientApps, IPlatinumEventSender platinumEventSender, IClientDataRepository repository, IRegistryHelper registryHelper)
        {
            List<DigitalDownload> pendingDownloads = new List<DigitalDownload>();

            try
            {
                if (!String.IsNullOrEmpty(downloadId))
                {
                    // A null entitlements list throws here, and the outer catch logs it and
                    // returns the empty list.
                    foreach (EntitlementDTO entitlement in entitlements)
                    {
                        // FirstOrDefault returns null when no client application has this
                        // MessageId; no entitlement is then requested, and the pending downloads
                        // are still fetched below. LocalLocation is read as an entitlement ID, so
                        // only the entitlement it names is requested.
                        if (Convert.ToInt32(clientApps.FirstOrDefault(ca => ca.MessageId.ToString() == downloadId)
                                ?.LocalLocation) == entitlement.ID)
                        {
                            // Each request failure is swallowed, so one failing request does not
                            // stop the loop.
                            try {
                                if (connection != null)
                                {
                                    connection.RequestDownload(entitlement.ID);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // In this mode the pending list is not passed through
                    // DigitalDownloadExtension.Validate. A failed fetch leaves the empty list.
                    try
                    {
                        pendingDownloads = connection?.GetPendingDownloads();
                    }
                    catch
                    {
                    }
                }
                else // default behavior, no request was specified
                {
                    try {
                        // A null connection yields null here, while a throwing fetch keeps the
                        // initial empty list.
                        pendingDownloads = connection?.GetPendingDownloads();
                    }
                    catch
                    {
                    }

                    // Keeps only downloads that Validate accepts against the entitlements.
                    pendingDownloads = pendingDownloads?.Where(dd => DigitalDownloadExtension.Validate(dd, entitlements)).ToList();

                    // A value of 1 triggers the forced check. The setting is deleted before any
                    // work is done, so the check runs once even if a later step throws.
                    if(registryHelper.GetSetting(RegistrySettings.ForceEntitlementCheck, 0) == 1)
                    {
                        registryHelper.DeleteSetting(RegistrySettings.ForceEntitlementCheck);

                        // Collects entitlement IDs that have neither a pending download with the
                        // same PackageID nor a client application whose LocalLocation equals the
                        // ID as text. For example, entitlement ID 42 with PackageID 7 is added
                        // when no pending download has PackageID 7 and no client application has
                        // LocalLocation "42".
                        var entitlementsWithoutDownloads = new List<int>();

                        foreach (var entitlement in entitlements)
                        {
                            var pendingDownload = pendingDownloads?.FirstOrDefault(dd => dd.PackageID == entitlement.PackageID);

                            if(pendingDownload == null)
                            {
                                var download = clientApps?.FirstOrDefault(ca => ca.LocalLocation == entitlement.ID.ToString());

                                if (download == null)
                                {
                                    entitlementsWithoutDownloads.Add(entitlement.ID);
                                }
                            }
                        }

                        if (entitlementsWithoutDownloads.Count > 0)
                        {
                            // Requests a download for each collected entitlement. Failures are
                            // swallowed one by one, so the remaining requests still go out.
                            foreach (var entitlementId in entitlementsWithoutDownloads)
                            {
                                try
                                {
                                    if (connection != null)
                                    {
                                        connection.RequestDownload(entitlementId);
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Re-fetches the whole pending list after the extra requests, filtered
                            // the same way, and appends the downloads not already held; nothing is
                            // added when pendingDownloads is null.
                            var additionalDowloads = connection?.GetPendingDownloads();

                            additionalDowloads = additionalDowloads?.Where(dd => DigitalDownloadExtension.Validate(dd, entitlements)).ToList();

                            // Duplicates are detected by DigitalDownloadID. If the pending list
                            // holds IDs 1 and 2 and the re-fetch returns 2 and 3, only 3 is
                            // appended.
                            pendingDownloads?.AddRange(additionalDowloads.Where(dd => pendingDownloads.All(pd => pd.DigitalDownloadID != dd.DigitalDownloadID)).ToList());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // This ID goes only into the telemetry event; the log entry's ErrId is a separate
                // new GUID.
                string trackingId = Guid.NewGuid().ToString();

                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-303",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    Message = "Cirrus Plugin ProcessDownloads exception:",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                // The newest rows by Id supply the telemetry's version and client ID; an empty
                // table leaves them null.
                Application application = repository.Select<Application>().OrderBy(x => x.Id).LastOrDefault();
                Guid? systemId = repository.Select<ClientConfiguration>().OrderBy(x => x.Id).LastOrDefault()?.DeviceIdentifier;
                string version = application?.Version;

                var pluginContext = new PluginContext
                {
                    Parameters = new Dictionary<string, object>
                    {
                        { "WinSvcEventName", "DownloadEntitlementFailed" },
                        { "ClientId", systemId != null ? systemId.ToString() : null },
                        { "Version", version },
                        { "ComponentName", LocalSettings.CirrusPluginError},
                        { "ErrCode", "CRSPGN-303"},
                        { "EventTrackingCode", trackingId},
                        { "ExceptionList", exc.GetInnerExceptionMessages().ToList()},
                        { "Message", "Cirrus Plugin ProcessDownloads exception:" },
                        { "MethodBase", MethodInfo.GetCurrentMethod() }
                    }
                };

                if (platinumEventSender != null)
                {
                    platinumEventSender.SendEventTelemetryPlugin(pluginContext);
                }
            }

            // The list can be empty, null, or partly built, depending on where a failure happened.
            return pendingDownloads;
        }

        /// <summary>
        /// Returns the subset of pending downloads already installed. Executables are judged by the
        /// entitlement's DownloadStatus (none found: not installed), everything else by the
        /// registry. Any exception is logged and the items collected so far are returned.
        /// </summary>
        public static List<DigitalDownload> CheckForInstalledSoftware(List<EntitlementDTO> entitlements, List<DigitalDownload> pendingDownloads)
        {
            var downloadsToSave = new List<DigitalDownload>();

            try
            {
                // A null pendingDownloads throws here, which is logged, and an empty list is
                // returned.
                foreach (var download in pendingDownloads)
                {
                    if (download.Category != DownloadCategory.Executable)
                    {
                        if(IsSoftwareInstalledInRegistry(download))
                        {
                            downloadsToSave.Add(download);
                        }
                    }
                    else
                    {
                        // Looks up the entitlement by the download's PackageID; a null result
                        // counts as not installed.
                        var entitlement = EntitlementDTOUtils.FindEntitlementByPackageId(entitlements, download.PackageID);

                        if(entitlement?.DownloadStatus == EnumDownloadStatus.Installed)
                        {
                            downloadsToSave.Add(download);
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.CirrusPluginError,
                    ErrCode = "CRSPGN-304",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    Message = "Cirrus Plugin CheckForInstalledSoftware exception:",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }

            return downloadsToSave;
        }

        /// <summary>
        /// Consults only the first instruction whose type is RegistryKeyPath. With no such
        /// instruction, the download counts as not installed.
        /// </summary>
        private static bool IsSoftwareInstalledInRegistry(DigitalDownload pendingDownload)
        {
            var isInstalledInRegistry = false;

            foreach (var installInstruction in pendingDownload.InstallInstructions)
            {
                if (installInstruction.InstructionType == InstructType.RegistryKeyPath)
                {
                    isInstalledInRegistry = CirrusEntitlementHelper.InstalledAccordingToRegistry(installInstruction.InstructionValue);
                    // Stops at the first registry instruction, so any later RegistryKeyPath
                    // instructions are ignored.
                    break;
                }
            }

            return isInstalledInRegistry;
        }
    }
}
