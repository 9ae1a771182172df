using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.ServerValidation
{
    /// <summary>
    /// <see cref="ITrustedCertConstraint"/> (derived from <see cref="IConstraints"/>) that only verifies that the Subject Name of the certificate ends with the required domain (not case-sensitive).
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ServerLeafCertConstraints : ITrustedCertConstraint
    {
        /// <summary>
        /// Required domain (not case-sensitive)
        /// </summary>
        private readonly string _requiredDomain;

        /// <summary>
        /// FIELD: Logger
        /// </summary>
        private readonly IWin32Logging _Logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="requiredDomain">Required domain (not case-sensitive). If <c>null</c>, defaults to <see cref="ServerValidationConstants.ServerLeafCertDomain"/>.</param>
        public ServerLeafCertConstraints(IWin32Logging logger,
                                         string requiredDomain = null)
        {
            // The logger may be null; every logging call in this class uses ?. so a missing logger
            // never throws.
            _Logger = logger; 
            // Null falls back to the shared domain. An empty string is kept as given, and since
            // every name ends with the empty string, it would accept any non-empty name.
            _requiredDomain = requiredDomain ?? ServerValidationConstants.ServerLeafCertDomain;
        }

        /// <summary>
        ///  Verify the server leaf cert constraints.
        /// </summary>
        /// <param name="info">Cert info.</param>
        /// <returns>Returns true if all the input certs have the Subject Name that ends with the required domain; otherwise returns false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is <c>null</c>.</exception>
        public bool Verify(IValidationInfo info)
        {
            // Null input is a caller error and throws, rather than being reported as a failed
            // check inside the try.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            // Any failure while reading certificates, such as an empty chain making First throw,
            // is logged and turned into false, so a malformed chain is rejected instead of
            // surfacing an exception.
            try
            {
                // Only the first certificate of each chain, the leaf, is checked. Intermediate and
                // root certificates are ignored by this constraint.
                var certs = info.Certs.Select(chain => chain.Chain.First());
                // Every chain must pass. If there are no chains at all, All returns true.
                return certs.All(cert =>
                        {
                            // The simple name is read from the subject (false means subject, not
                            // issuer). For a name of "api.service-portal.example" with the default
                            // domain, EndsWith succeeds.
                            string certName = cert.GetNameInfo(
                                    System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                            // A missing name fails the check. The comparison ignores case, so
                            // "API.Service-Portal.EXAMPLE" also passes.
                            return !string.IsNullOrEmpty(certName) &&
                                   certName.EndsWith(_requiredDomain, StringComparison.InvariantCultureIgnoreCase);
                        });
            }
            catch (Exception e)
            {
                // SRVVLD-104 marks an exception inside leaf checking, as opposed to a plain domain
                // mismatch.
                _Logger?.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ServerValidationError,
                    ErrCode = "SRVVLD-104",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    Message = "Server leaf cert constraints Validation Exception",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                // Fail closed: an error counts as a rejected certificate.
                return false;
            }
        }

        /// <inheritdoc />
        public ICerts TrustedCerts { get; }
    }
}
