namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// The interface for a SigningVerifier which is primarily a 
    /// container for constraints, verification root certs, and 
    /// a count that indicates how many SignerInfo's were found
    /// inside a given digital signature.
    /// </summary>
    public interface ISigningVerifier
    {
        /// <summary>
        /// Gets the VerifierOption object which indicates from a list of verifier options,
        /// which ones to ignore.
        /// </summary>
        IVerifierOptions Options { get;}

        /// <summary>
        /// The Cert list that is used to search for the root certificate in the chain.
        /// </summary>
        ICerts TrustedRootCerts { get; set; }

        /// <summary>
        /// The constraint object that is used to verify cert chains.
        /// </summary>
        IConstraints Constraints { get; set; }
    }
}
