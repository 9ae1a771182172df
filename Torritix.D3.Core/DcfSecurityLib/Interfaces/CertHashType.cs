namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// List of hash types that is supported by the TrustedCertHashes constraint
    /// </summary>
    public enum CertHashType
    {
        /// <summary>
        /// Sha1 is pinned to zero, so an unset or default CertHashType value means Sha1.
        /// </summary>
        Sha1 = 0,
        Sha256,
        Sha384,
        Sha512
    }
}
