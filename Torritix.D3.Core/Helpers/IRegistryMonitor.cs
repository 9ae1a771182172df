using System;
using System.IO;

namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Watches one registry subkey and raises RegChanged on changes that match the filter flags.
    /// Call Init with the subkey name before Start. Failures are reported through RegMonError
    /// rather than thrown.
    /// </summary>
    public interface IRegistryMonitor: IDisposable
    {
        /// <summary>
        /// Sets the subkey name that is later reported by SubKeyToMonitor.
        /// </summary>
        void Init(string name);
	    void Start();
	    void Stop();
		bool IsMonitoring { get; }
		/// <summary>
		/// Flags can be combined; Key with Value is 0x005.
		/// </summary>
		RegChangeNotifyFilters RegChangeNotifyFilters { get; set; }
		event EventHandler RegChanged;
        event ErrorEventHandler RegMonError;
        string SubKeyToMonitor { get; }
    }

    /// <summary>
    /// Bit flags that can be combined; each value is one bit from 0x001 to 0x008.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilters
    {
        /// <summary>
        /// The caller wants to be notified of any name change (rename, create, or delete)
        /// </summary>
        Key = 0x001,
        /// <summary>
        /// The caller wants to be notified of any attribute change
        /// </summary>
        Attribute = 0x002,
        /// <summary>
        /// The caller wants to be notified of any value change (set or delete)
        /// </summary>
        Value = 0x004,
        /// <summary>
        /// The caller wants to be notified of any security descriptor change
        /// </summary>
        Security = 0x008
    }
}
