using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Interface for a set of X509Certificate2
    /// </summary>
    public interface ICerts : IBaseSet
    {
        /// <summary>
        /// Performs a union of the current cert set and the newly passed cert set
        /// </summary>
        /// <param name="cert"> Any object that implements the X509Certificate2 interface </param>
        void Add(X509Certificate2 cert);

        /// <summary>
        /// Performs a union of the current cert set and the newly passed cert set
        /// </summary>
        /// <param name="certs"> Array of any object that implements the X509Certificate2 interface </param>
        void Add(IEnumerable<X509Certificate2> certs);

        /// <summary>
        /// Performs a union of the current cert set and the newly passed cert set 
        /// </summary>
        /// <param name="certs"> X509CertificateCollection implementing the X509Certificate interface </param>
        void Add(X509Certificate2Collection certs);

        /// <summary>
        /// Performs a deletion of elements from the current cert set.
        /// </summary>
        /// <param name="cert"> Any object that implements the X509Certificate interface </param>
        void Remove(X509Certificate2 cert);

        /// <summary>
        /// Performs a deletion of elements from the current cert set.
        /// </summary>
        /// <param name="certs"> Array of any object that implements the X509Certificate interface </param>
        void Remove(IEnumerable<X509Certificate2> certs);

        /// <summary>
        /// Performs a deletion of elements from the current cert set.
        /// </summary>
        /// <param name="certs"> X509CertificateCollection implementing the X509Certificate interface </param>
        void Remove(X509Certificate2Collection certs);

        /// <summary>
        /// Tests to see if the cert set contains the passed cert.
        /// </summary>
        /// <param name="cert"> Any object that implements the X509Certificate interface </param>
        /// <returns> True if present, false if not</returns>
        bool Contains(X509Certificate2 cert);
    }
}
