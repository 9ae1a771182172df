/*
 * Event arguments that carry an exception to event subscribers, also exposed to COM. The exception
 * is set once in the constructor and cannot be changed afterwards.
 */
using System;
namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [System.Runtime.InteropServices.ComVisible(true)]
    /// <summary>
    /// Exception reached event args
    /// </summary>
    public class ExceptionReachedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a ExceptionReachedEventArgs instance
        /// </summary>
        /// <param name="exception">exception</param>
        public ExceptionReachedEventArgs(Exception exception)
        {
            ExceptionDetails = exception;
        }

        /// <summary>
        /// Gets exception details 
        /// </summary>
        public Exception ExceptionDetails { get; private set; }
    }
}
