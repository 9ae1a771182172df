using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    /// <summary>
    /// A send failed because no network is available.
    /// </summary>
    public class NoInternetException : Exception
    {
        public NoInternetException() { }

        public NoInternetException(string message) : base(message) { }

        public NoInternetException(string message, Exception inner) : base(message, inner) { }
    }
}
