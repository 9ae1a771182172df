using Torritix.Pla.P1.Common;
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.MessageClient
{
    [ComVisible(true)]
    public class EventResult
    {
        /// <summary>
        /// Gets the unique Event userId.
        /// </summary>
        public string EUID { get; set; }
        /// <summary>
        /// Gets the event sent type.
        /// </summary>
        public EventSentType SentType { get; set; }
        /// <summary>
        /// Gets a value indicating whether send operation was success or not.
        /// </summary>
        public bool Success { get; set; }
        private Exception _exception;
        /// <summary>
        /// Gets the exception if send operation was failed. Null if success.
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
            set
            {
                // Every assigned exception passes through ExceptionAnalyzer.HideSensitiveData
                // first, so the getter returns the processed value, not the original one.
                _exception = ExceptionAnalyzer.HideSensitiveData(value);
            }
        }
        public string Message { get; set; }
    }
}
