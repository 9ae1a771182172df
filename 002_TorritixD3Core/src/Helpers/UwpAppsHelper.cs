// Stands in for the UWP package lookup (Windows.Management.Deployment.PackageManager): answers as a
// machine on which the UWP client package is not installed.
using System.Threading.Tasks;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// No UWP package is installed here, so every lookup reports the package as absent.
    /// </summary>
    public class UwpAppsHelper : IUwpAppsHelper
    {
        public Task<bool> IsAppInstalledAsync(string packageName)
        {
            return Task.FromResult(false);
        }

        public Task<string> GetAppInstalledVersionAsync(string packageName)
        {
            return Task.FromResult(string.Empty);
        }
    }
}
