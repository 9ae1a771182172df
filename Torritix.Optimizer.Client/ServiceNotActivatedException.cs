using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Thrown by the proxy when attempting to create a proxy whilst the service is not activated.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ServiceNotActivatedException : Exception
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceNotActivatedException()
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">
        /// Exception message.
        /// </param>
        public ServiceNotActivatedException(string message) : base(message)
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
        public ServiceNotActivatedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion
    }
}
