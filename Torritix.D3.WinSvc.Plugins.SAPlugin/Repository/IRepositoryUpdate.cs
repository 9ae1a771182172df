/*
 * Contract for saving a received guidance list locally, with its locale passed for telemetry.
 */
using System.Threading.Tasks;
using Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin.Repository
{
    public interface IRepositoryUpdate
    {
        Task AddNewRecords(GuidanceListJson guidanceListJson, string locale);
    }
}
