/*
 * Re-raises the framework's static network-availability change as this instance's own event,
 * carrying a DdaNetworkAvailabilityEventArgs. It also judges from local adapter state whether the
 * internet looks reachable. The constructor attaches each instance to the static NetworkChange
 * event.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Linq;

namespace Torritix.D3.Core.Helpers
{
    [ExcludeFromCodeCoverage]
    internal class NetworkInterfaceWrapper : INetworkInterfaceWrapper
    {
        public event DdaNetworkAvailabilityChangedEventHandler NetworkAvailabilityChanged;

        public NetworkInterfaceWrapper()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            NetworkAvailabilityChanged?.Invoke(sender, new DdaNetworkAvailabilityEventArgs(e.IsAvailable));
        }

        public bool IsInternetAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            // This needs at least one non-loopback adapter that is up and supports IPv4 or IPv6.
            // No traffic is sent, so a true result does not show that any remote host answers.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Any(adapter => adapter.Supports(NetworkInterfaceComponent.IPv4) || adapter.Supports(NetworkInterfaceComponent.IPv6));
        }
    }
}
