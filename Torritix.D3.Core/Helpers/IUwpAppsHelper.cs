using System.Threading.Tasks;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// packageName can be given with or without a version suffix.
    /// </summary>
    public interface IUwpAppsHelper
    {
        /// <summary>
        /// Tests if the OEM provisioned UWP App is installed.
        /// </summary>
        /// <param name="packageName">OEM App Name followed by version, OR OEM App Name without version</param>
        Task<bool> IsAppInstalledAsync(string packageName);

        /// <summary>
        /// Gets the version of the OEM provisioned App that is installed
        /// </summary>
        /// <param name="packageName">OEM App Name followed by version, OR OEM App Name without version</param>
        Task<string> GetAppInstalledVersionAsync(string packageName);

    }
}
