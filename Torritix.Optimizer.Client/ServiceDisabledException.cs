using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Thrown by the proxy when attempting to create a proxy whilst the service is disabled.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ServiceDisabledException : Exception
    {
        #region constructros
        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceDisabledException()
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">
        /// Exception message.
        /// </param>
        public ServiceDisabledException(string message) : base(message)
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
        public ServiceDisabledException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion
    }
}
