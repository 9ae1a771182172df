/*
 * Checks certificate validation info against a held set of trusted certificates.
 */
namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    public interface ICertConstraints
    {
        ICerts TrustedCerts { get; }

        bool Verify(IValidationInfo info);
    }
}
