using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Thrown by the proxy when attempting to create a proxy whilst the service is not installed.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ServiceNotInstalledException : Exception
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceNotInstalledException()
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">
        /// Exception message.
        /// </param>
        public ServiceNotInstalledException(string message) : base(message)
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
        public ServiceNotInstalledException(string message, Exception innerException) : base(message, innerException)
        {
        }
        #endregion
    }
}
