/*
 * Carries one network availability flag, set once at construction, to handlers of an
 * availability-change event.
 */
using System;

namespace Torritix.D3.Core.Helpers
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class DdaNetworkAvailabilityEventArgs : EventArgs
    {
        public DdaNetworkAvailabilityEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; private set; }
    }
}
