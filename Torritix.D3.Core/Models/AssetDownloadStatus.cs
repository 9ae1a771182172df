/*
 * Download progress and status for one asset, keyed by a string Id.
 */
namespace Torritix.D3.Core.Models
{
    public class AssetDownloadStatus
    {
        public string Id { get; set; }
        public int DownloadStarted { get; set; }
        public int Downloaded { get; set; }
        public DownloadStatus Status { get; set; }
    }
}
