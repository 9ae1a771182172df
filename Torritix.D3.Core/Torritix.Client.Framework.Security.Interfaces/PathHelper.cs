/*
 * Tells whether a path reaches its target without being redirected. It resolves the path to a full
 * path, then walks it and each parent up to the root, returning UnsafePath at the first existing
 * entry that has the ReparsePoint attribute. Parts that do not exist are skipped, so a missing
 * path whose existing parents are plain gets PathNotFound. Malformed input gives InvalidPath, and
 * any other failure gives PathHelperError.
 */
using System;
using System.IO;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public static class PathHelper
    {
        /// <summary>
        /// Checks that neither the path nor any of its existing parents is a reparse point (symbolic link, junction).
        /// </summary>
        public static PathRedirectionReturn CheckPathRedirection(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return PathRedirectionReturn.InvalidPath;
            }

            try
            {
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(path);
                }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
                {
                    return PathRedirectionReturn.InvalidPath;
                }

                bool exists = File.Exists(fullPath) || Directory.Exists(fullPath);
                // GetDirectoryName returns null at the root, which ends the loop. For example,
                // C:\a\b checks C:\a\b, then C:\a, then C:\.
                for (var current = fullPath; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    if ((File.Exists(current) || Directory.Exists(current)) &&
                        File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    {
                        return PathRedirectionReturn.UnsafePath;
                    }
                }

                return exists ? PathRedirectionReturn.SafePath : PathRedirectionReturn.PathNotFound;
            }
            catch (Exception)
            {
                return PathRedirectionReturn.PathHelperError;
            }
        }
    }
}
