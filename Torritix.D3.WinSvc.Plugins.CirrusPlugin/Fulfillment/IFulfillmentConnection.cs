/*
 * Declares the calls made to the fulfilment service: reading entitlements, pending downloads,
 * settings and work status, and sending a download request, a status change or a log.
 */
using System.Collections.Generic;
using System.IO;
using static Torritix.D3.Core.Constants;
using Torritix.CDA.Entitlement.Contracts.Models;
using Torritix.CDA.Entitlement.Contracts.Enums;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Contracts;
using Torritix.D3.Core.Logging;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment.Client;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.DTOExtensions;
using ClientContracts;
using Torritix.CDA.ClientServices.Contracts;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment
{
    /// <summary>
    /// Operations against the delivery service. Entitlement ids are int here, while
    /// FindEntitlementByPackageId takes a long package id.
    /// </summary>
    public interface IFulfillmentConnection
    {
        List<EntitlementDTO> GetEntitlements();
        EnumRequestStatus RequestDownload(int entitlementId);
        bool UpdateDownloadStatus(int entitlementId, EnumDownloadStatus status);
        /// <summary>
        /// Downloads are tied to entitlements by PackageID, as RepositoryUpdate matches them.
        /// </summary>
        List<DigitalDownload> GetPendingDownloads();
        void SendLog(Stream log);
        AppConfig GetAppConfig();
        WorkPendingEnum GetHasWork();
    }
}
