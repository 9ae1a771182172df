/*
 * Verifies the signing of a file reached through an IFileLock, returning an integer result.
 */
using System.Security.Cryptography.X509Certificates;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    public interface IFileSigningVerifier : ISigningVerifier
    {
        int Verify(IFileLock fileLock, bool throwExceptions = false);
    }
}
