using System.IO;
using System.IO.Compression;

namespace Torritix.D3.Core.Helpers
{
    public static class ZipUtil
    {
        /// <summary>
        /// Extracts every entry of the zip file into the folder, keeping the entries' folders and
        /// replacing files of the same name.
        /// </summary>
        public static void UnZipFile(string zipFile, string destinationFolder)
        {
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.GetFullPath(Path.Combine(destinationFolder, entry.FullName));
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }
        }
    }
}
