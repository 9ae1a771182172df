/*
 * Declares an exception type visible only inside this assembly, whose constructors add no state
 * and pass message and cause straight to Exception.
 */
namespace Torritix.Pla.SDKPlatformWrapper.Exceptions
{
    using System;

    internal class DataSecurityException : Exception
    {
        public DataSecurityException()
        {

        }

        public DataSecurityException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// The inner exception becomes InnerException, so the original failure's stack trace is
        /// kept.
        /// </summary>
        public DataSecurityException(string message, Exception inner)
            : base(message, inner)
        {

        }
    }

}
