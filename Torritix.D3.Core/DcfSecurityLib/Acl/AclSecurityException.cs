/*
 * Exception for failed access-control security settings; passing only a cause wraps it under a
 * fixed default message.
 */
using System;

namespace Torritix.D3.Core.DcfSecurityLib.Acl
{
    [Serializable]
    public class AclSecurityException : Exception
    {
        public AclSecurityException()
        {
        }

        public AclSecurityException(Exception innerException) : this("Acl Security Setting Exception", innerException)
        {
        }

        public AclSecurityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
