using System.Threading.Tasks;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Helper Interface that holds the APIs that will allow the launching
    /// of processes such as D3.Win, DD.Win etc in the Console Session
    /// of the current active user.
    /// </summary>
    public interface ILaunchProcessAsUserHelper
    {
        /// <summary>
        /// Launches the specified process path in the Console/Active User Session
        /// </summary>
        /// <param name="processPath">Full path of the process including the executable file name</param>
        /// <param name="logger">Win 32 logger</param>
        Task LaunchProcessAsCurrentUser(string processPath, IWin32Logging logger);
    }
}
