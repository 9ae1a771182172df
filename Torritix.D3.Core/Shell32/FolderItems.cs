using System.Runtime.InteropServices;

namespace Shell32
{

    /// <summary>
    /// Embedded COM interop type for the shell FolderItems interface; no members are used.
    /// </summary>
    [Guid("744129E0-CBE5-11CE-8350-444553540000"), ComImport, TypeIdentifier]
    public interface FolderItems
    {
    }
}
