using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Thrown by built-in behaviors when an invalid message is encountered. This exception type may be
    /// handled specifically by clients.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class InvalidMessageException : Exception
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public InvalidMessageException()
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">
        /// Exception message.
        /// </param>
        public InvalidMessageException(string message) : base(message)
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">
        /// Exception message.
        /// </param>
        /// <param name="innerException">
        /// Inner exception.
        /// </param>
        public InvalidMessageException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion
    }
}
