using System.IO;
using System.Security.AccessControl;
using System.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public static class SecurePathHelper
    {

        /// <summary>
        /// Get the the Directory info if the path is a safe path
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns> DirectoryInfo if the directory exists; creates the directory if not exists and then return the dir info</returns>
        public static DirectoryInfo SafeCreateDirectory(this string directoryPath)
        {
            if (isSafeExists(directoryPath))
                return new DirectoryInfo(directoryPath);
            else
                return Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Get the the Directory info if the path is a safe path
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="directorySecurity"></param>
        /// <returns> DirectoryInfo if the directory exists; creates the directory if not exists and then return the dir info</returns>
        public static DirectoryInfo SafeCreateDirectory(this string directoryPath, DirectorySecurity directorySecurity)
        {
            if (isSafeExists(directoryPath))
                return new DirectoryInfo(directoryPath);
            else
                return Directory.CreateDirectory(directoryPath, directorySecurity);
        }

        /// <summary>
        /// Delete the directory if the path is safe 
        /// </summary>
        /// <param name="directoryPath"></param>
        public static void SafeDeleteDirectory(this string directoryPath)
        {
            if (isSafeExists(directoryPath))
            {
                Directory.Delete(directoryPath);
            }
        }

        /// <summary>
        /// Delete the directory if the path is safe 
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="recursive"></param>
        public static void SafeDeleteDirectory(this string directoryPath, bool recursive)
        {
            if (isSafeExists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive);
            }
        }

        /// <summary>
        /// Delete the file if the file path is safe
        /// </summary>
        /// <param name="filePath"></param>
        public static void SafeDeleteFile(this string filePath)
        {
            if (isSafeExists(filePath))
            {
                File.Delete(filePath);
            }
        }

        public static bool isSafeExists(string path)
        {
            var result = PathHelper.CheckPathRedirection(path);

            switch (result)
            {
                case PathRedirectionReturn.SafePath:
                    return true;
                case PathRedirectionReturn.InvalidPath:
                case PathRedirectionReturn.UnsafePath:
                case PathRedirectionReturn.PathHelperError:
                    throw new SecurityException(
                        $"File path : {path} is not safe- Path Redirection Return Code : {result}");
                default:
                    return false;
            }
        }
    }
}
