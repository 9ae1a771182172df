using System.Linq;

namespace Torritix.D3.WinSvc.Controller.NGAPluginControl
{
    /// <summary>
    /// Interface Implementation for deciding the sequence of plugins execution and forwarding notification to appropriate plugin.
    /// </summary>
    public interface INGAPluginNotification
    {
     
        /// <summary>
        /// Method Intercepts Notification from Registry and Forward to the Required Plugin for Execution.
        /// </summary>
        void NGAPluginRegistryNotification();
    }
}
