/*
 * Decides whether a server URL passes checks by making a real HTTPS request to it under a custom
 * certificate check. The constructor builds chain constraints from the default root certificates
 * and a fixed domain suffix, then installs them on the injected ISslCertVerifier. That verifier's
 * Verify then judges every certificate met here and through ValidationCallback. ValidateCirrus and
 * ValidateSwa run Validate on base URLs that other classes assign. Validate returns false, logging
 * an error code, on empty or non-HTTPS input or any request failure.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;

using Torritix.D3.Core.DcfSecurityLib.Interfaces;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.ServerValidation
{
    [ExcludeFromCodeCoverage]
    public class ServerValidator : IServerValidator
    {
        /// <summary>
        /// Every log call is null-conditional, so a null logger only drops messages; the registry
        /// helper has no such guard.
        /// </summary>
        private readonly IWin32Logging _Logger = null;
        private readonly ISslCertVerifier _SslCertVerifier = null;
        private readonly IRegistryHelper _registryHelper = null;

        [ImportingConstructor]
        public ServerValidator(IWin32Logging logger, ISslCertVerifier sslCertVerifier, IRegistryHelper registryHelper)
        {
            _Logger = logger;
            _SslCertVerifier = sslCertVerifier;
            _registryHelper = registryHelper;

            // Replaces whatever Constraints the injected verifier had, so any other user of that
            // same verifier instance also checks against these roots.
            ServerRootCertChainConstraints ServerConstraints = new ServerRootCertChainConstraints(
                logger,
                ServerValidationConstants.DefaultServerRootCertificates,
                ".vendor.example"
            );

            sslCertVerifier.Constraints = ServerConstraints;
        }

        /// <summary>
        /// Builds a new delegate on each read, bound to the same verifier and constraints used by
        /// Validate.
        /// </summary>
        public RemoteCertificateValidationCallback ValidationCallback => 
            new RemoteCertificateValidationCallback(_SslCertVerifier.Verify);
        
        /// <summary>
        /// The Cirrus or Appverifierservice base url
        /// 
        /// Set by other classes
        /// </summary>
        public string CirrusBaseUrl { get; set; }

        /// <summary>
        /// The Swa base url.
        /// 
        /// Set by other classes
        /// </summary>
        public string SwaBaseUrl { get; set; }

        public bool ValidateCirrus()
        {
            return Validate(CirrusBaseUrl);
        }

        public bool ValidateSwa()
        {
            return Validate(SwaBaseUrl);
        }

        /// <summary>
        /// Validates the URL depending upon predefined trusted certificate chain
        /// and the certificate check revocation flag
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public bool Validate(string url)
        {
            // Whitespace-only URLs count as empty and are logged as SRVVLD-100.
            if (string.IsNullOrWhiteSpace(url))
            {
                _Logger?.Error(new LogMessage
                {
                    CmpName = Constants.LocalSettings.ServerValidationError,
                    ErrCode = "SRVVLD-100",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Server URL is empty",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                return false;
            }

            // The debug setting Debug_DisableCertValidation=1 (set by a tester, for a test server)
            // turns the server check off.
            if (_registryHelper.GetSetting(Constants.RegistrySettings.DisableCertValidation, 0) == 1)
            {
                _Logger?.Info(new LogMessage
                {
                    Message = "Server validation skipped for " + url + ": " + Constants.RegistrySettings.DisableCertValidation + " is set",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                // Returns before the URL is parsed, so with the setting on even a malformed URL
                // gives true.
                return true;
            }

            // first check if this is a valid uri
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri serverUri)
                || serverUri.Scheme != Uri.UriSchemeHttps)
            {
                // not a valid URI, return immediately
                _Logger?.Error(new LogMessage
                {
                    CmpName = Constants.LocalSettings.ServerValidationError,
                    ErrCode = "SRVVLD-102",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Not a valid HTTPS Scheme",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                // Relative URIs and any scheme other than https, http included, end here as
                // SRVVLD-102.
                return false;
            }

            ServicePointManagerSecurityProtocol.UseDefault(keepExisting: true);
            HttpWebRequest serverRequest = WebRequest.CreateHttp(serverUri);
            // Set on this request only, not globally. With redirects off, the result reflects the
            // certificate of the URL given rather than of a host it redirects to.
            serverRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(_SslCertVerifier.Verify);

            // Don't allow redirection
            serverRequest.AllowAutoRedirect = false;

            // Make a request to get the server cert. 
            try
            {
                // Getting a response means the TLS handshake completed and the verifier accepted
                // the chain. The body is never read, and disposing the response releases the
                // connection.
                using (HttpWebResponse response = (HttpWebResponse)serverRequest.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // GetResponse throws WebException for a rejected certificate, a connection
                // failure, or an HTTP error status such as 404 or 500. Each of these counts as
                // failed validation, logged as SRVVLD-101 with the inner exception messages.
                _Logger?.Error(new LogMessage
                {
                    CmpName = Constants.LocalSettings.ServerValidationError,
                    ErrCode = "SRVVLD-101",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    Message = "Server Validation Exception",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                return false;
            }
        }
    }
}
