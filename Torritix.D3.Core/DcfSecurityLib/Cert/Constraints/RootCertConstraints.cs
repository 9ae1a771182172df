/*
 * Accepts only when every chain ends in a root certificate found in the trusted set.
 */
using System;
using System.Linq;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Constraints
{
    public class RootCertConstraints : ITrustedCertConstraint
    {
        public ICerts TrustedCerts { get; }

        public RootCertConstraints(ICerts roots)
        {
            TrustedCerts = roots ?? throw new ArgumentNullException(nameof(roots));
        }

        public bool Verify(IValidationInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // A null Certs and an empty list are both rejected here, because All on an empty
            // sequence would return true and accept with no chain checked.
            var chains = info.Certs?.ToList();
            if (chains == null || chains.Count == 0)
            {
                return false;
            }

            return chains.All(chain =>
                {
                    // The last element is taken as the root; a null chain entry or an empty chain
                    // gives null, and that alone makes the whole check fail.
                    var root = chain?.Chain?.LastOrDefault();
                    return root != null && TrustedCerts.Contains(root);
                });
        }
    }
}
