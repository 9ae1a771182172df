/*
 * Declares the Shell32 Folder COM interface, with Title as its default member, Items listing the
 * folder's contents and CopyHere copying an item into the folder.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{

    /// <summary>
    /// ComImport with TypeIdentifier makes this declaration type-equivalent, by its GUID, to the
    /// Shell32 COM interface, so no separate interop assembly is required.
    /// </summary>
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), ComImport, TypeIdentifier]
    [DefaultMember("Title")]
    public interface Folder
    {
        [DispId(0)]
        string Title
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(1610743812)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems Items();

        [DispId(1610743816)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CopyHere([In][MarshalAs(UnmanagedType.Struct)] object vItem, [Optional][In][MarshalAs(UnmanagedType.Struct)] object vOptions);
    }
}
