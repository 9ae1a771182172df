using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.D3.Core
{
    /// <summary>
    /// Pinned root hashes and the required leaf domain used by the server certificate constraints.
    /// These values are the defaults whenever callers pass null.
    /// </summary>
    public static class ServerValidationConstants
    {
        /// <summary>
        /// SHA256 hash for Torritix Cirrus 2026 floating cert
        /// </summary>
        public const string RootCertificateHashCirrus2026 = "6dbfae00d37b9cd73f8fb47de65917af00e0dddf42dbceac20c17c0275ee2095";

        /// <summary>
        ///  SHA256 hash for TorritixSWA-Dev2030
        /// </summary>
        public const string RootCertificateHashSWADev2030 = "76ee8590374c715437bbca6bba6028eadde2dc6dbbb8c3f610e851f11d1ab7f5";
        
        /// <summary>
        /// The server leaf cert must have the following Subject Name domain (case-insensitive): .service-portal.example
        /// </summary>
        public const string ServerLeafCertDomain = ".service-portal.example";

        /// <summary>
        /// FIELD: The list of trusted server roots for SSL validation
        /// </summary>
        public static List<string> DefaultServerRootCertificates { get; } = new List<string> {RootCertificateHashCirrus2026, RootCertificateHashSWADev2030};
        
    }
}
