/*
 * Signals a send failure caused by the proxy: a connection failure while a proxy is configured,
 * proxy authentication required, or a proxy name that cannot be resolved. It derives from
 * WebException, so it has to be caught before any WebException handler, as SendMessageJob does.
 */
using System;
using System.Net;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    /// <summary>
    /// Platinum Exception
    /// </summary>
    public class ProxySettingException : WebException
    {
        /// <summary>
        /// Constructor to create ProxySettingException object
        /// </summary>
        public ProxySettingException() { }

        /// <summary>
        /// Constructor to create ProxySettingException object with a message
        /// </summary>
        /// <param name="message">Message</param>
        public ProxySettingException(string message) : base(message) { }

        /// <summary>
        /// Constructor to create ProxySettingException object with a message and inner exception.
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner exception</param>
        public ProxySettingException(string message, Exception inner) : base(message, inner) { }
    }
}
