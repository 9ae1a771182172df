/*
 * Asynchronous contract for the download service: start and resume act on one Download, pause and
 * cancel on a list, each returning a RulesetResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Models;

namespace Torritix.D3.WinSvc.Plugins.DownloadPlugin
{
    public interface IDownloadManager
    {
        Task<RulesetResult> DownloadFile(Download d);
        Task<RulesetResult> PauseDownloads(List<Download> d);
        Task<RulesetResult> ResumeDownload(Download d);
        Task<RulesetResult> CancelDownloads(List<Download> d);
    }
}
