/*
 * Creates directories and files while refusing to go through symbolic links or junction points,
 * which are detected by the ReparsePoint attribute. A directory that is itself a reparse point is
 * replaced with a real one. Files are checked the same way before being opened, and
 * WriteAllBytesSecure builds on CreateSecureFile to write a byte array.
 */
using System.Runtime.InteropServices;
using System.IO;
using System;
using System.Security.AccessControl;

namespace Torritix.Pla.P1.Common
{
    [ComVisible(true)]
    public class SecureFileHelper
    {
        /// <summary>
        /// Methods to enable secure directory creation
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static DirectoryInfo CreateSecureDirectory(string path)
        {
            return CreateSecureDirectoryCore(path, null);
        }

        public static DirectoryInfo CreateSecureDirectory(string path, DirectorySecurity sec)
        {
            return CreateSecureDirectoryCore(path, sec);
        }

        /// <summary>
        /// A new directory is created only after its immediate parent is checked;
        /// Directory.CreateDirectory also creates any missing ancestors, and those are not checked.
        /// </summary>
        private static DirectoryInfo CreateSecureDirectoryCore(string path, DirectorySecurity sec = null)
        {
            DirectoryInfo parentDirectory;

            if (!Directory.Exists(path))
            {
                parentDirectory = Directory.GetParent(path);
                if (parentDirectory.Exists && !IsDirectoryValid(parentDirectory))//No symlinkcheck is required for creating a new directory
                {
                    throw new InvalidOperationException("The directory cannot be created because its parent directory is a symbolic link or junction point.");
                }
                else
                {
                    return Directory.CreateDirectory(path, sec);
                }
            }

            DirectoryInfo dir = new DirectoryInfo(path);

            if (!IsDirectoryValid(dir))
            {
                // Delete is non-recursive, so for a link it removes the link itself rather than
                // its target, and a real directory is then created at the same path.
                dir.Delete();
                return Directory.CreateDirectory(path, sec);
            }

            return dir;
        }
        #region mac write file

        public static FileStream CreateSecureFile(string path)
        {
            #region Sanitize input

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            #endregion

            #region  Check if directory exists

            var fileDirectory = Path.GetDirectoryName(path);
            // A bare file name yields an empty directory name, which Directory.Exists reports as
            // missing, so the path needs a folder part.
            if (!Directory.Exists(fileDirectory))
            {
                throw new DirectoryNotFoundException("The parent directory does not exist.");
            }

            #endregion

            if (!IsDirectoryValid(new DirectoryInfo(fileDirectory)))//No symlinkcheck is required for create file
            {
                throw new InvalidOperationException("The file cannot be created because its parent directory is a symbolic link or junction point.");
            }

            #region Check file validity

            if (File.Exists(path))
            {
                var targetFile = new FileInfo(path);
                if (!IsFileValid(targetFile))
                {
                    // A file that is a link is deleted first, so the open below creates a real
                    // file rather than writing through the link.
                    targetFile.Delete();
                }
            }

            #endregion

            // An existing regular file is deleted as well, and FileMode.CreateNew fails on any file
            // or link put at the path since, so the open never writes through a link; the caller
            // owns the returned stream and must dispose it.
            File.Delete(path);
            return File.Open(path, FileMode.CreateNew);

        }

        public static void WriteAllBytesSecure(string path, byte[] contents)
        {
            using (var fileStream = CreateSecureFile(path))
            {
                using (var bw = new BinaryWriter(fileStream))
                {
                    // Writes the raw bytes with no length prefix; disposing the writer also closes
                    // the stream.
                    bw.Write(contents);
                }
            }
        }
        #endregion
        private static bool IsDirectoryValid(DirectoryInfo targetDirectory)
        {
            return !(targetDirectory.Attributes.HasFlag(FileAttributes.ReparsePoint));
        }

        private static bool IsFileValid(FileInfo targetFile)
        {
            return !(targetFile.Attributes.HasFlag(FileAttributes.ReparsePoint));
        }
    }
}
