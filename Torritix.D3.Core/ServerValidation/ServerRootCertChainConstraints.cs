/*
 * Accepts a server certificate set when at least one of its chains passes both a root-hash check
 * and a leaf-domain check. The constructor builds a RootCertConstraints from a hash list and a
 * ServerLeafCertConstraints for the domain. Verify wraps each chain in its own ValidationInfo and
 * runs the two checks on it in that order. Failures are logged with distinct error codes and
 * returned as false rather than thrown; only a null argument throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Torritix.D3.Core.DcfSecurityLib.Cert.Constraints;
using Torritix.D3.Core.DcfSecurityLib.Cert.Types;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.ServerValidation
{
    /// <summary>
    ///  Stock <see cref="RootCertChainConstraints"/> (<see cref="ITrustedCertConstraint"/> derived from <see cref="IConstraints"/>) with the addition of <see cref="ServerLeafCertConstraints"/>.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ServerRootCertChainConstraints : ITrustedCertConstraint
    {
        private readonly ServerLeafCertConstraints _serverLeafCertConstraint;
        private readonly RootCertConstraints _rootCertConstraints;
        private readonly IWin32Logging _Logger;

        public ServerRootCertChainConstraints(IWin32Logging logger,
            List<string> rootHashes = null,
            string leafDomain = null)
        {
            // Stored before the leaf constraint is built, because that constraint is given the
            // same logger.
            _Logger = logger;
            var roots = new SubjectPublicKeyInfoHashes();
            // A null list falls back to the two default root hashes in ServerValidationConstants;
            // a caller-supplied list replaces them rather than adding to them.
            roots.Add(rootHashes ?? ServerValidationConstants.DefaultServerRootCertificates);
            _rootCertConstraints = new RootCertConstraints(roots);
            // A null leafDomain is passed through, and ServerLeafCertConstraints then uses
            // ServerValidationConstants.ServerLeafCertDomain.
            _serverLeafCertConstraint = new ServerLeafCertConstraints(_Logger, leafDomain);
        }

        public bool Verify(IValidationInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            try
            {
                // Each chain is checked on its own, so the root of one chain cannot vouch for the
                // leaf of another. Any stops at the first chain that passes both checks, and an
                // empty Certs collection yields false.
                return info.Certs
                        .Select(chain => new ValidationInfo(new IValidationCert[] {chain}))
                        .Any(chainInfo =>
                                {
                                    bool rootCertOk = _rootCertConstraints.Verify(chainInfo);
                                    // The leaf is checked only after the root check passes. Each
                                    // failing chain logs its own error, so several chains can
                                    // produce several log entries.
                                    if (!rootCertOk)
                                    {
                                        _Logger?.Error(new LogMessage()
                                        {
                                            CmpName = Constants.LocalSettings.ServerValidationError,
                                            ErrCode = "SRVVLD-105",
                                            ErrId = Guid.NewGuid().ToString(),
                                            Message = "Server root cert validation failed",
                                            MethodBase = MethodBase.GetCurrentMethod()
                                        });
                                        return rootCertOk;
                                    }

                                    // ServerLeafCertConstraints treats the first certificate of
                                    // the chain as the leaf and catches its own exceptions,
                                    // logging them and returning false.
                                    bool serverCertOk = _serverLeafCertConstraint.Verify(chainInfo);
                                    if (!serverCertOk)
                                    {
                                        _Logger?.Error(new LogMessage()
                                        {
                                            CmpName = Constants.LocalSettings.ServerValidationError,
                                            ErrCode = "SRVVLD-106",
                                            ErrId = Guid.NewGuid().ToString(),
                                            Message = "Server leaf cert domain mismatch",
                                            MethodBase = MethodBase.GetCurrentMethod()
                                        });
                                    }

                                    return serverCertOk;
                                }
                        );
            }
            catch (Exception e)
            {
                // Exceptions from the root check or from enumerating the chains end up here, so
                // malformed input counts as a failed validation.
                _Logger?.Error(new LogMessage()
                {
                    CmpName = Constants.LocalSettings.ServerValidationError,
                    ErrCode = "SRVVLD-103",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = e.GetInnerExceptionMessages().ToList(),
                    Message = "Server root cert constraints Validation Exception",
                    MethodBase = MethodBase.GetCurrentMethod()
                });
                return false;
            }
        }

        /// <inheritdoc />
        public ICerts TrustedCerts { get; }
    }
}
