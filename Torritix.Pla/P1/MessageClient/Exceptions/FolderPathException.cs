/*
 * Signals that no usable folder path is configured. It derives from AccessViolationException, so
 * handlers for that type catch it too. SendMessageJob catches it by name and pauses sending for
 * the file-permission interval before rethrowing.
 */
using System;
namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true) ] 
    /// <summary>
    /// Platinum Exception
    /// </summary>
    public class FolderPathException : AccessViolationException
    {
        public FolderPathException() { }

        /// <summary>
        /// Constructs a FolderPathException instance
        /// </summary>
        /// <param name="message"></param>
        public FolderPathException(string message) : base(message) { }

        /// <summary>
        /// Constructs a FolderPathException instance
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public FolderPathException(string message, Exception inner) : base(message, inner) { }
    }
}
