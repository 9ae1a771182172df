/*
 * Declares one asynchronous operation, PollForSoftware, which yields a RulesetResult.
 */
using System.Threading.Tasks;
using Torritix.D3.Core.Common;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    public interface ICirrusManager
    {
        Task<RulesetResult> PollForSoftware();
    }
}
