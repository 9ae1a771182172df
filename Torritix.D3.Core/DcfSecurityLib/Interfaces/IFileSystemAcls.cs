using System.Security.AccessControl;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// The Torritix D3 File System ACLs (Access Control Lists) allow users to control access to files and directories. This can be done
    /// whether an object is protected by a Windows security descriptor. 
    /// </summary>
    public interface IFileSystemAcls
    {
        /// <summary>
        /// Sets appropriate ACLs on the file so that only Torritix components has access.
        /// </summary>
        /// <param name="file">Specifies the full path of the file to set the access control.</param>
        void SetRestrictedAclsForFile(string file);

        /// <summary>
        /// Sets appropriate ACLs on the directory so that only Torritix components has access.
        /// </summary>
        /// <param name="directory">Specifies the full path of the directory to set the access control.</param>
        void SetRestrictedAclsForDirectory(string directory);

        /// <summary>
        /// Returns a restricted file security descriptor without applying it to any file.
        /// </summary>
        FileSecurity GetRestrictedAclsForFile();

        /// <summary>
        /// Returns a restricted directory security descriptor without applying it to any directory.
        /// </summary>
        DirectorySecurity GetRestrictedAclsForDirectory();
    }
}
