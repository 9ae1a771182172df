using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Asks the Windows package manager for the packages installed for the current user (the
    /// callers run it impersonated). A package matches by its family name (no version) or its full
    /// name (with the version). The lookup runs before the task is returned.
    /// </summary>
    public class UwpAppsHelper : IUwpAppsHelper
    {
        public Task<bool> IsAppInstalledAsync(string packageName)
        {
            return Task.FromResult(Find(packageName) != null);
        }

        public Task<string> GetAppInstalledVersionAsync(string packageName)
        {
            var version = Find(packageName)?.Id.Version;
            return Task.FromResult(version == null ? string.Empty : $"{version.Value.Major}.{version.Value.Minor}.{version.Value.Build}.{version.Value.Revision}");
        }

        private static Package Find(string packageName)
        {
            return new PackageManager().FindPackagesForUser(string.Empty)
                .FirstOrDefault(p => p.Id.FamilyName == packageName || p.Id.FullName == packageName);
        }
    }
}
