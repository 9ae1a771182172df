/*
 * Reports whether the internet is reachable and raises an event whenever network availability
 * changes.
 */
namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Helper interface for NetworkInterface
    /// </summary>
    public interface INetworkInterfaceWrapper
    {
        bool IsInternetAvailable();
        
        event DdaNetworkAvailabilityChangedEventHandler NetworkAvailabilityChanged;
    }

    /// <summary>
    /// Every NetworkAvailabilityChanged subscriber must match this signature.
    /// </summary>
    public delegate void DdaNetworkAvailabilityChangedEventHandler(object sender, DdaNetworkAvailabilityEventArgs e);
}
