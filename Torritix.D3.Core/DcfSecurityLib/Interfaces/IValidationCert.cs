using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// One signed object's certificate chain.
    /// </summary>
    public interface IValidationCert
    {
        /// <summary>
        /// Collection of certificates in the chain for this signed object.
        /// </summary>
        IEnumerable<X509Certificate2> Chain { get; }
    }
}
