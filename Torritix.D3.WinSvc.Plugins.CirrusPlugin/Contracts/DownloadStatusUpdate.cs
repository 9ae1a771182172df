using Torritix.CDA.Entitlement.Contracts.Enums;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.Contracts
{
    /// <summary>
    /// The body of an UpdateDownloadStatus call on the wire to the fulfilment service.
    /// </summary>
    public class DownloadStatusUpdate
    {
        public EnumDownloadStatus Status { get; set; }
    }
}
