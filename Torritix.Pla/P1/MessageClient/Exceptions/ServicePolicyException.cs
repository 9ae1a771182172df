using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    /// <summary>
    /// The service refused the client by its policy (GetEndpointInfo answered 403).
    /// </summary>
    public class ServicePolicyException : Exception
    {
        public ServicePolicyException() { }

        public ServicePolicyException(string code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// The status code the service gave.
        /// </summary>
        public string Code { get; }
    }
}
