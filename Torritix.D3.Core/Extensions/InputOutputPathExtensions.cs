/*
 * Lets a path string call the path helpers directly, as in folder.SafeCreateDirectory(). Each
 * method forwards its string unchanged to SecurePathHelper, except CreateSecureDirectory, which
 * goes to FileUtils. None of them adds checks, results or state of its own.
 */
using System.IO;
using Torritix.Client.Framework.Security;
using Torritix.D3.Core.Helpers;

namespace Torritix.D3.Core.Extensions
{
    /// <summary>
    /// The safe path operations of SecurePathHelper as string extensions.
    /// </summary>
    public static class InputOutputPathExtensions
    {
        public static bool isSafeExists(this string path) => SecurePathHelper.isSafeExists(path);

        public static DirectoryInfo SafeCreateDirectory(this string directoryPath) => SecurePathHelper.SafeCreateDirectory(directoryPath);

        public static void SafeDeleteFile(this string filePath) => SecurePathHelper.SafeDeleteFile(filePath);

        public static void SafeDeleteDirectory(this string directoryPath, bool recursive) => SecurePathHelper.SafeDeleteDirectory(directoryPath, recursive);

        public static void CreateSecureDirectory(this string path) => FileUtils.CreateSecureDirectory(path);
    }
}
