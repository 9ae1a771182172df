using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// A SigningVerifier for TLS server certificates, whose Verify fits <see cref="RemoteCertificateValidationCallback"/>.
    /// </summary>
    public interface ISslCertVerifier : ISigningVerifier
    {
        /// <summary>
        /// True when the server certificate chain is accepted by the policy check and the <see cref="ISigningVerifier.Constraints"/>.
        /// </summary>
        bool Verify(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}
