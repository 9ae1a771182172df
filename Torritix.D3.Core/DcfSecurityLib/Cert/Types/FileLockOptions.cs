/*
 * Lock options; the defaults open the file for reading and let others only read it while locked.
 */
using System.IO;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class FileLockOptions : IFileLockOptions
    {
        public FileAccess FileAccess { get; set; } = FileAccess.Read;

        public FileShare FileShare { get; set; } = FileShare.Read;
    }
}
