using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    /// <summary>
    /// The service has disabled sending for a time (a shutdown policy is in force).
    /// </summary>
    public class ServiceDisabledException : ServicePolicyException
    {
        public ServiceDisabledException() { }

        public ServiceDisabledException(string code, string message) : base(code, message) { }
    }

    /// <summary>
    /// The ServiceStatusCode values of a shutdown policy that disable sending.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum ServiceDisabledExceptionCode
    {
        PermanentDisabled = 1250,
        TemporaryDisabled = 1251
    }
}
