using Serilog;
using Serilog.Core;
using Serilog.Formatting.Compact;
using System.Security.Cryptography;
using Torritix.Pla.P1.Common.Dto;
using Newtonsoft.Json;

namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// Log options
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum SDKLogLevel
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// All
        /// </summary>
        All = 1,

        /// <summary>
        /// Info
        /// </summary>
        Info = 2,

        /// <summary>
        /// Error
        /// </summary>
        Error = 3
    }
}
