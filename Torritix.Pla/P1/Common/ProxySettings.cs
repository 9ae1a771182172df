/*
 * Holds proxy address, credentials, domain and an optional ready-made IWebProxy as plain settable
 * properties without logic.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class ProxySettings
    {
        public Uri ProxyUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public IWebProxy Proxy { get; set; }

    }

}
