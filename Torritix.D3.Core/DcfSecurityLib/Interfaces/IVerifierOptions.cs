using System;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Bit flags, so options combine with bitwise OR; every member except None holds one distinct
    /// bit, from 0x1 up to 0x400.
    /// </summary>
    [Flags]
    public enum VerifierOption
    {
        /// <summary>
        /// No ignore errors.
        /// </summary>
        None = 0x00000000,

        /// <summary>
        /// An X509 chain-building engine uses the information 
        /// available to it to build an X509 chain, when given an X509 certificate 
        /// by using an X509 store, the cryptography application or extensions, and 
        /// URL retrieval. The chain consists of the X509 certificate, intermediate 
        /// CA certificates, and root CA certificates.Some applications might require 
        /// building X509 chains that consist only of X509 certificates that are 
        /// available in an offline store.In such cases, the application can 
        /// configure the chain policy not to include the URL retrieval.
        /// </summary>
        IgnoreCertNotAvailable = 0x00000001,

        /// <summary>
        /// Ignores a mismatch of the certificate name.
        /// </summary>
        IgnoreCertNameMismatch = 0x00000002,

        /// <summary>
        /// An application can build an X509 certificate chain by using any 
        /// number of valid paths.Some applications might determine that all 
        /// possible chains are not equal, and they might want to ignore one 
        /// or more types of X509 chain errors.
        /// </summary>
        IgnoreCertChainErrors = 0x00000004,

        /// <summary>
        /// Applications can use revocation information to help guarantee that the 
        /// private key that is associated with an X509 certificate has not been 
        /// revoked after a trusted encryption or signing operation has occurred.
        /// </summary>
        IgnoreRevocationStatusUnknown = 0x00000008,

        /// <summary>
        /// Revocation checking, by its very nature, requires the ability to 
        /// access, or check, some network resources. For example, the Certificate 
        /// Revocation List (CRL) checks that use Lightweight Directory Access Protocol 
        /// (LDAP) or Online Certificate Status Protocol (OCSP) require the ability to 
        /// access a network resource.
        /// </summary>
        IgnoreOfflineRevocation = 0x00000010,

        /// <summary>
        /// To build an X509 chain, the chain-building engine builds the chain by using 
        /// an available store. The first certificate that is added to the quasi-chain 
        /// (sometimes referred to as the potential valid chain) is the X509 certificate. 
        /// If the last certificate in the quasi-chain is not self-signed, the store is 
        /// checked for certificates whose subject name matches the current certificate's 
        /// issuer name.After they're located, the signatures of the certificates are 
        /// checked by the cryptography engine to verify that the remote private key, 
        /// which was used to create the signature for the current certificate, corresponds 
        /// to the public key in the certificate with the matching subject name. 
        /// If they match, the potential valid chain is extended by the cryptography 
        /// engine to include the certificate whose subject name matches. If the issuer 
        /// name of the certificate does not match the subject name of the last certificate, 
        /// and the certificate is not chained to a root certificate that is recognized by 
        /// the local computer(an untrusted X509 chain), then extra actions must be 
        /// taken by the cryptography engine.The actions vary depending on whether URL 
        /// retrieval is allowed.The remote URLs cannot be retrieved if the offline URL 
        /// retrieval is set. Then the cryptography engine cannot process 
        /// the X509 certificate for a valid chain. For an untrusted X509 chain to become 
        /// a trusted X509 chain, a trusted root must become part of the certificate trust 
        /// list.
        /// </summary>
        IgnoreUntrustedRoot = 0x00000020,

        /// <summary>
        /// Every certificate has a specified period during which it is valid: 
        /// the period which elapses between an arbitrary starting date and time and an 
        /// arbitrary ending date and time. The beginning of this period is referred to 
        /// as the date and time the certificate becomes valid and the end of this period 
        /// is referred to as the date and time the certificate expires. Anytime during, 
        /// or between, these dates and times information associated with a given 
        /// certificate's subject, contained in the certificate, and issued by the 
        /// certificate's issuer can be relied upon.
        /// </summary>
        IgnoreExpiredCerts = 0x00000040,

        /// <summary>
        /// A certificate's validity period is different for offline chains than it 
        /// is for preloaded root certificates in the root store.The chain validation 
        /// engine renders certificates that were issued on or before the content was 
        /// signed as valid, even if the certificate is expired at the time of 
        /// signature verification.
        /// </summary>
        IgnoreRevoked = 0x00000080,

        /// <summary>
        /// Applications can use revocation information to help guarantee that the 
        /// private key that is associated with an X509 certificate has not been 
        /// revoked after a trusted encryption or signing operation (for example, 
        /// authorizing another person to decrypt a message) occurred. Chain building 
        /// is a procedure by which a set of X509 certificates are selected and identified 
        /// as having a valid path between the subject certificate and a trusted root 
        /// certificate, and for which revocation checking is also done if the 
        /// application requests revocation information.
        /// </summary>
        UseOfflineRevocationCheck = 0x00000100,

        /// <summary>
        /// Fails chain validation if a self signed cert has come in with no errors during 
        /// chain verification. Corresponds to MicrosoftVerificationFlag defined in Artifact 24a from 
        /// ESP2.5 DCF Developer Guide.
        /// </summary>
        FailOnNoErrorsAndSelfSignedCert = 0x00000200,

        /// <summary>
        /// Treat all errors as ignorable except for if there are partial chain errors and chains not built errors  
        /// </summary>
        IgnorePartialChainError = 0x00000400

    }

    /// <summary>
    /// Keeps a combined VerifierOption bit mask. Value and Get read the same mask, and Value and
    /// Set write it.
    /// </summary>
    public interface IVerifierOptions
    {
        /// <summary>
        /// Property which represents a union of flags available in the enum.
        /// </summary>
        VerifierOption Value { get; set; }

        /// <summary>
        /// Gets the Boolean flag which represents
        /// </summary>
        VerifierOption Get();

        /// <summary>
        /// Sets the property to a union of flags available in the enum.
        /// </summary>
        void Set(VerifierOption value);

        /// <summary>
        /// Adds a flag to the Boolean flag which represents
        /// </summary>
        void Add(VerifierOption value);

        /// <summary>
        /// Removes a flag from the Boolean flag which represents.
        /// </summary>
        void Remove(VerifierOption value);

        /// <summary>
        /// bool whether or not the Boolean flag contains the specified Bit Flag.
        /// </summary>
        bool Contains(VerifierOption value);

        /// <summary>
        /// Sets the Boolean flag that represents the Options to None
        /// </summary>
        void Reset();
    }
}
