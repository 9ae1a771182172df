/*
 * Certificate validation callback: policy errors fail unless Options ignores them, then the chain
 * the system built (leaf first, root last) is handed to Constraints, when set.
 */
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Torritix.D3.Core.DcfSecurityLib.Cert.Types;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert
{
    public class SslCertVerifier : ISslCertVerifier
    {
        public IVerifierOptions Options { get; } = new VerifierOptions();

        public ICerts TrustedRootCerts { get; set; }

        public IConstraints Constraints { get; set; }

        public bool Verify(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Each flag fails the callback only when it is set and its ignore option is missing;
            // for example, a name mismatch with IgnoreCertNameMismatch in Options passes this
            // step, but chain errors without IgnoreCertChainErrors return false.
            if (IsFailing(sslPolicyErrors, SslPolicyErrors.RemoteCertificateNotAvailable, VerifierOption.IgnoreCertNotAvailable) ||
                IsFailing(sslPolicyErrors, SslPolicyErrors.RemoteCertificateNameMismatch, VerifierOption.IgnoreCertNameMismatch) ||
                IsFailing(sslPolicyErrors, SslPolicyErrors.RemoteCertificateChainErrors, VerifierOption.IgnoreCertChainErrors))
            {
                return false;
            }

            // Even when every policy error is ignored, a missing certificate or chain is still
            // rejected.
            if (certificate == null || chain == null)
            {
                return false;
            }

            // ChainElements order is kept, so the list runs from leaf to root, which is what
            // RootCertConstraints relies on when it reads the last element.
            var certs = chain.ChainElements.Cast<X509ChainElement>().Select(element => element.Certificate).ToList();
            var info = new ValidationInfo(new IValidationCert[] { new ValidationCert(certs) });
            // With no Constraints set, passing the policy checks is enough to accept.
            return Constraints?.Verify(info) ?? true;
        }

        private bool IsFailing(SslPolicyErrors errors, SslPolicyErrors error, VerifierOption ignoreOption)
        {
            return errors.HasFlag(error) && !Options.Contains(ignoreOption);
        }
    }
}
