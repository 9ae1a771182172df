/*
 * The certificate chains that constraints are checked against.
 */
using System.Collections.Generic;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class ValidationInfo : IValidationInfo
    {
        /// <summary>
        /// Stored as given, with no copy and no null check; each element holds one chain for the
        /// constraints to be checked against.
        /// </summary>
        public IEnumerable<IValidationCert> Certs { get; }

        public ValidationInfo(IEnumerable<IValidationCert> certs)
        {
            Certs = certs;
        }
    }
}
