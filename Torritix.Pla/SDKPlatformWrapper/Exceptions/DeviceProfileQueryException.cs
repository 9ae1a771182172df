/*
 * Declares a public exception that callers outside the assembly can catch, with constructors that
 * only forward message and cause to Exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.SDKPlatformWrapper.Exceptions
{
    /// <summary>
    /// ComVisible(true) exposes this public type to COM clients.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public class DeviceProfileQueryException : Exception
    {
        public DeviceProfileQueryException()
        {
        }

        public DeviceProfileQueryException(string message)
            : base(message)
        {
        }

        public DeviceProfileQueryException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

}
