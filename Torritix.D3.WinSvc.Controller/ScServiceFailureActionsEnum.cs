using System;
using System.Runtime.InteropServices;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Specifies values that represent the action to be performed on SERVICE_FAILURE_ACTIONS structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SC_ACTION
    {
        /// <summary>
        /// Marshalled as a 32-bit unsigned value to match the native action type field.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public SC_ACTION_TYPE Type;

        /// <summary>
        /// Milliseconds to wait before performing the action.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Delay;
    }

    /// <summary>
    /// Specifies values that represent the action to be performed on SC_ACTION structure.
    /// </summary>
    internal enum SC_ACTION_TYPE : uint
    {
        /// <summary>
        /// Numeric values are passed to the service control manager unchanged and must keep these
        /// exact numbers.
        /// </summary>
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3
    }
}
