using System.Collections.Generic;
using System.Reflection;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Model to hold message status retrieved from event response status event log.
    /// </summary>
    public class EventResponseStatus
    {
        public string Message { get; set; }

        /// <summary>
        /// Lets the log entry name the method that reported the status.
        /// </summary>
        public MethodBase MethodBase { get; set; }

        public string ActionName { get; set; }

        public string ErrorCode { get; set; }

        public string EventTrackingCode { get; set; }

        public string Hash { get; set; }

        public string Url { get; set; }

        public string ClientVersion { get; set; }

        /// <summary>
        /// Used to pass the exception details to message and eventlog manager.
        /// </summary>
        public List<string> ExceptionList { get; set; }
    }
}
