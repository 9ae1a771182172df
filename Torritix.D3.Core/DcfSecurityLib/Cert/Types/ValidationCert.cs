/*
 * One certificate chain, leaf first.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class ValidationCert : IValidationCert
    {
        /// <summary>
        /// Keeps the sequence passed to the constructor by reference, without a copy or null check,
        /// so a lazily built sequence is enumerated again on each read.
        /// </summary>
        public IEnumerable<X509Certificate2> Chain { get; }

        public ValidationCert(IEnumerable<X509Certificate2> chain)
        {
            Chain = chain;
        }
    }
}
