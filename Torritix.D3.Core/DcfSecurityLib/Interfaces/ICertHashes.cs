namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Interface for a set of TrustedCertHashes
    /// </summary>
    public interface ICertHashes : ICerts, IBaseSet, IStringSet
    {
        /// <summary>
        /// The HashType - SHA1 for instance
        /// </summary>
        CertHashType HashType { get; }
    }
}
