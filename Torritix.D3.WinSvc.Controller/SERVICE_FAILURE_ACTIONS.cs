using System;
using System.Runtime.InteropServices;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Describes the recovery actions that should be performed on a service.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SERVICE_FAILURE_ACTIONS
    {
        /// <summary>
        /// Time in seconds with no failures after which the failure count resets to zero.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 dwResetPeriod;

        [MarshalAs(UnmanagedType.LPStr)]
        public String lpRebootMsg;

        [MarshalAs(UnmanagedType.LPStr)]
        public String lpCommand;

        /// <summary>
        /// Number of SC_ACTION entries in the unmanaged array that lpsaActions points to; must
        /// match that array's length.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 cActions;

        public IntPtr lpsaActions;
    }
}
