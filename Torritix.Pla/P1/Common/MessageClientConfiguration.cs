/*
 * Holds the settings a message client needs: endpoint, keys, timeout, version, folder, proxy,
 * batching and SDK logging. Two properties normalize their values, and IsValidConfiguration checks
 * only the five string settings.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class MessageClientConfiguration
    {
        private string _websvcendpoint;
        private int _timeout;

        public String WebSvcEndPoint
        {
            get
            {
                // A non-blank endpoint without a trailing slash gets one on read, and the change
                // is stored in the field.
                if (!String.IsNullOrWhiteSpace(_websvcendpoint) && !_websvcendpoint.EndsWith("/"))
                {
                    _websvcendpoint += "/";
                }
                return _websvcendpoint;
            }
            set
            {
                _websvcendpoint = value;
            }
        }
        public String SecretKey { get; set; }
        public String ApiKey { get; set; }
        public const Int32 TimeOut_Default = 30;
        public Int32 Timeout
        {
            get
            {
                // The getter covers the unset field, whose default is 0, and the setter catches
                // values of zero or below; either way 30 is returned.
                if (_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }
                return _timeout;
            }
            set
            {
                _timeout = value;
                if (_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }
            }
        }

        public bool IsValidConfiguration
        {
            get
            {
                // ApiKey, endpoint and SecretKey must not be blank, but ApplicationVersion and
                // FolderPath only need to be non-empty, so a whitespace-only value passes for
                // them.
                return (
                         !String.IsNullOrWhiteSpace(ApiKey) &&
                         !String.IsNullOrWhiteSpace(WebSvcEndPoint) &&
                         !String.IsNullOrWhiteSpace(SecretKey) &&
                         !String.IsNullOrEmpty(ApplicationVersion) &&
                         !String.IsNullOrEmpty(FolderPath));
            }
        }

        public ProxySettings UserProxy { get; set; }
        public String ApplicationVersion { get; set; }
        public String FolderPath { get; set; }
        public PlatinumBatchOptions BatchOptions { get; set; }

        public SDKLogConfiguration SDKLogConfig { get; set; }
    }
}
