namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Interface for a set of TrustedCerts constraint
    /// </summary>
    public interface ITrustedCertConstraint : IConstraints
    {
        /// <summary>
        /// Trusted certificate set this constraint checks against.
        /// </summary>
        ICerts TrustedCerts { get; }
    }
}
