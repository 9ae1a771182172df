/*
 * Stores and reads the client's local files: a per-install id, device profile, endpoint info,
 * error policy and queued event messages. Profile, endpoint and policy objects are XML-serialized,
 * encrypted through the platform client's ProtectData with machine scope, and written; readers
 * decrypt and deserialize, and delete the file if any step fails. Queued messages live in
 * subfolders named by date (Date_Folder_Format), and files inside a folder are ordered by creation
 * time. Each kind of file has its own lock, so a read and a write of the same kind never overlap.
 * GetFolderPath and CheckPath create a folder and prove it writable before the error-policy
 * methods use it.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Pla.P1.MessageClient
{
    internal class FileHelper
    {
        /// <summary>
        /// One lock per kind of file, so a profile write cannot interleave with an endpoint or
        /// policy read.
        /// </summary>
        private static readonly object _profileLock = new object();
        private static readonly object _endPointInfoLock = new object();
        private static readonly object _deviceAppLock = new object();
        private static readonly object _writeLock = new object();
        private static readonly object _errorProfileLock = new object();
        /// <summary>
        /// Daily message folder names are parsed and rebuilt with this pattern, so changing it
        /// stops existing folders from being recognised.
        /// </summary>
        internal static string Date_Folder_Format = "MMddyyyy";
        internal static string Date_Time_Format = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Is file exist
        /// </summary>
        /// <param name="filePath"> Path </param>
        /// <returns> result </returns>
        internal static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Directory Exists
        /// </summary>
        /// <param name="path">Path</param>
        /// <returns>result</returns>
        internal static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Returns the id stored on the first line of the file, creating and saving a new one when
        /// the file is missing, empty or unreadable. The flag is true when a valid id was read,
        /// and false means a new id must be written.
        /// </summary>
        internal static Guid GetDeviceApplicationIdFromFile(string filePath)
        {
            // If the file is absent, or has zero lines, isFileContentValid stays false and a new
            // id is generated and written.
            Guid guid = Guid.Empty;
            bool isFileContentValid = false;
            lock (_deviceAppLock)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(filePath);
                        if (lines.Length != 0)
                        {
                            // The Guid constructor throws if the first line is not a valid id,
                            // which sends control to the delete-and-regenerate path.
                            guid = new Guid(lines[0]);
                            isFileContentValid = true;
                        }
                    }
                    catch (Exception)
                    {
                        File.Delete(filePath);
                        isFileContentValid = false;
                    }
                }

                if (isFileContentValid == false)
                {
                    guid = Guid.NewGuid();
                    SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(filePath));
                    // The id is written without a trailing newline, so ReadAllLines returns it as
                    // the single first line on the next call.
                    SecureFileHelper.WriteAllBytesSecure(filePath, Encoding.UTF8.GetBytes(guid.ToString()));
                }
            }
            return guid;
        }

        /// <summary>
        /// Save profile Settings
        /// </summary>
        internal static void SaveSettings(Profile settings, string path)
        {
            lock (_profileLock)
            {
                // The parent folder must exist before the write below.
                SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(path));
                string xmlContent = null;
                var serialiser = new XmlSerializer(typeof(Profile));
                using (var sww = new CustomStringWriter())
                {
                    serialiser.Serialize(sww, settings);
                    xmlContent = sww.ToString();
                }
                {
                    // Only the encrypted bytes reach disk; GetDeviceProfileFromFile reverses this
                    // through GetEncryptedMessageFromFile.
                    byte[] encryptedMessage = QueueMessageClient.GetInstance().SDKPlatformClient.ProtectData(xmlContent, DataProtectionScope.LocalMachine);
                    SecureFileHelper.WriteAllBytesSecure(path, encryptedMessage);
                }
            }
        }

        /// <summary>
        /// Read profile from file
        /// </summary>
        internal static Profile GetDeviceProfileFromFile(string path)
        {
            Profile profileData = null;
            lock (_profileLock)
            {
                // Returns null when the file is missing, cannot be decrypted or is not a valid
                // Profile; in each failure case the file is deleted.
                SecureString passbuff = new SecureString();
                try
                {
                    // A missing file yields an empty SecureString, whose empty text makes
                    // Deserialize throw and lands in the catch.
                    passbuff = GetEncryptedMessageFromFile(path);
                    XmlSerializer serialiser = new XmlSerializer(typeof(Profile));
                    // NetworkCredential turns the SecureString back into the plain XML text the
                    // serializer needs.
                    using (StringReader sr = new StringReader(new NetworkCredential("", passbuff).Password))
                    {
                        profileData = (Profile)serialiser.Deserialize(sr);
                        sr.Close();
                    }
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
            }
            return profileData;
        }

        /// <summary>
        /// Read End Point Info
        /// </summary>
        internal static EndPointInfo GetEndPointInfoFromFile(string path)
        {
            EndPointInfo endPointInfo = null;
            var passbuff = new SecureString();
            // Same read pattern as the profile, but under the endpoint lock, and the SecureString
            // is disposed in every case.
            lock (_endPointInfoLock)
            {
                try
                {
                    passbuff = GetEncryptedMessageFromFile(path);
                    XmlSerializer serialiser = new XmlSerializer(typeof(EndPointInfo));
                    using (StringReader sr = new StringReader(new NetworkCredential("", passbuff).Password))
                    {
                        endPointInfo = (EndPointInfo)serialiser.Deserialize(sr);
                        sr.Close();
                    }
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
                finally
                {
                    passbuff.Dispose();
                }
            }
            return endPointInfo;
        }

        /// <summary>
        /// Save Endpoint info file
        /// </summary>
        internal static void SaveEndPointDataFile(string filePath, EndPointInfo data)
        {
            lock (_endPointInfoLock)
            {
                string xmlContent = null;
                SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(filePath));
                var serialiser = new XmlSerializer(typeof(EndPointInfo));
                using (var sww = new CustomStringWriter())
                {
                    serialiser.Serialize(sww, data);
                    xmlContent = sww.ToString();
                }
                {
                    byte[] encryptedMessage = QueueMessageClient.GetInstance().SDKPlatformClient.ProtectData(xmlContent, DataProtectionScope.LocalMachine);
                    // Unlike SaveSettings, this write uses File.WriteAllBytes after creating the
                    // folder securely.
                    File.WriteAllBytes(filePath, encryptedMessage);
                    SDKLogger.Info("EventHub info refreshed");
                }
            }
        }

        /// <summary>
        /// Save Event file
        /// </summary>
        internal static void SaveDataFile(string filePath, string data)
        {
            // Takes no lock itself; VerifyAndSaveFile calls it while holding _writeLock.
            SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(filePath));
            byte[] encryptedMessage = QueueMessageClient.GetInstance().SDKPlatformClient.ProtectData(data, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(filePath, encryptedMessage);
        }

        /// <summary>
        /// Verifies and Save.
        /// </summary>
        /// <param name="rootFolderPath">
        /// The root folder path.
        /// </param>
        /// <param name="allowedMaxMsgCount">
        /// The allowed max msg count.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        internal static void VerifyAndSaveFile(string rootFolderPath, int allowedMaxMsgCount, string filePath, string data)
        {
            // The count, trim and save run under one lock so two writers cannot both pass the
            // limit check.
            lock (_writeLock)
            {
                var rootDicInfo = new DirectoryInfo(rootFolderPath);
                if (!rootDicInfo.Exists)
                {
                    rootDicInfo.Create();
                }

                // Files directly in the root are subtracted, so only files inside subfolders count
                // toward the limit. Example: 3 root files and 103 in total give 100; with a limit
                // of 100 the oldest message is deleted before saving.
                var rootFileCount = rootDicInfo.GetFiles("*", SearchOption.TopDirectoryOnly).Length;
                if (rootDicInfo.GetFiles("*", SearchOption.AllDirectories).Length - rootFileCount >= allowedMaxMsgCount)
                {
                    // Only one file is removed per call, so the count returns to the limit rather
                    // than below it.
                    DeleteOldestFile(rootFolderPath);
                }
                SaveDataFile(filePath, data);
            }
        }

        /// <summary>
        /// Next event file.
        /// </summary>
        /// <param name="size">
        /// The size.
        /// </param>
        /// <returns>
        /// The relative paths of the next event files.
        /// </returns>
        internal static List<string> GetNextEventFileDetails(int size, string folderPath)
        {
            // Returns up to size paths relative to folderPath, in the form "folder/file", oldest
            // folder first and oldest file first within it. Example: with size 3 and two date
            // folders holding 2 and 5 files, both files of the older folder and the oldest file of
            // the newer one are returned. A size of zero returns an empty list.
            var responseSet = new List<string>();
            var fileCount = 0;
            var isMaxFileReached = false;
            var dirdates = new List<DateTime>();
            var parentDirInfo = new DirectoryInfo(folderPath);
            foreach (var dir in parentDirInfo.GetDirectories())
            {
                DateTime dirDate;
                // Subfolders whose names do not match the date pattern are ignored.
                if (DateTime.TryParseExact(dir.Name, Date_Folder_Format, null, DateTimeStyles.None, out dirDate))
                {
                    dirdates.Add(dirDate);
                }
            }

            dirdates.Sort((a, b) => a.CompareTo(b));
            foreach (var date in dirdates)
            {
                if (isMaxFileReached)
                {
                    break;
                }
                try
                {
                    // The folder path is rebuilt from the parsed date; if reading it fails, the
                    // catch below skips that folder and moves on to the next.
                    foreach (var file in new DirectoryInfo($@"{folderPath}{Path.DirectorySeparatorChar}{date.ToString(Date_Folder_Format)}").GetFiles().OrderBy(file => file.CreationTime))
                    {
                        if (fileCount < size)
                        {
                            responseSet.Add($@"{date.ToString(Date_Folder_Format)}{Path.DirectorySeparatorChar}{file.Name}");
                            fileCount++;
                        }
                        else
                        {
                            isMaxFileReached = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return responseSet;
        }

        internal static SecureString GetEncryptedMessageFromFile(string filePath)
        {
            // Returns an empty SecureString when the file does not exist; otherwise the bytes are
            // decrypted with machine scope and the text is wrapped in a SecureString.
            var spassword = new SecureString();
            try
            {
                var file = new FileInfo(filePath);
                if (file.Exists)
                {
                    var deviceProfileEncrMsg = File.ReadAllBytes(filePath);
                    spassword = new NetworkCredential("", QueueMessageClient.GetInstance().SDKPlatformClient.UnprotectData(deviceProfileEncrMsg, DataProtectionScope.LocalMachine)).SecurePassword;
                }
                return spassword;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies the files.
        /// </summary>
        /// <param name="SourcePath">
        /// The source path.
        /// </param>
        /// <param name="DestinationPath">
        /// The destination path.
        /// </param>
        internal static void MoveFiles(string SourcePath, string DestinationPath)
        {
            //Now Create all of the directories
            foreach (var dirPath in Directory.GetDirectories(SourcePath, "*", SearchOption.AllDirectories))
            {
                // Folders are created first so every File.Copy below has an existing target
                // folder.
                Directory.CreateDirectory(dirPath.Replace(SourcePath, DestinationPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (var newPath in Directory.GetFiles(SourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(newPath, newPath.Replace(SourcePath, DestinationPath), true);
            }
        }

        /// <summary>
        /// Deletes files
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="deletionlist">
        /// The deletionlist.
        /// </param>
        internal static void DeleteFiles(string filePath, List<string> deletionlist)
        {
            // Each entry is relative to filePath, in the same "folder/file" form that
            // GetNextEventFileDetails returns; a failure on one file is ignored so the rest are
            // still deleted.
            foreach (string file in deletionlist)
            {
                try
                {
                    if (new FileInfo($"{filePath}{Path.DirectorySeparatorChar}{file}").Exists)
                    {
                        File.Delete($"{filePath}{Path.DirectorySeparatorChar}{file}");
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Delete Empty Directory
        /// </summary>
        /// <param name="startLocation">
        /// The start Location.
        /// </param>
        internal static void DeleteEmptyDirectory(string startLocation)
        {
            // Recurses before checking, so empty children are removed first and their parent can
            // then count as empty; startLocation itself is never deleted.
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                DeleteEmptyDirectory(directory);
                if ((Directory.GetFiles(directory).Length == 0) && (Directory.GetDirectories(directory).Length == 0))
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// The delete empty folders.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        internal static void DeleteEmptyFolders(string filePath)
        {
            var parentDirInfo = new DirectoryInfo(filePath);
            var folders = parentDirInfo.GetDirectories().ToList();
            foreach (var file in folders)
            {
                try
                {
                    DateTime dirDate;
                    // Only date-named folders are considered, and only when their date is at least
                    // one UTC day before today, so today's empty folder is kept.
                    if (DateTime.TryParseExact(file.Name, "MMddyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dirDate))
                    {
                        if (DateTime.UtcNow.Date - dirDate.Date >= (new TimeSpan(1, 0, 0, 0)))
                        {
                            var dirInfo = new DirectoryInfo($@"{filePath}{Path.DirectorySeparatorChar}{file}");
                            if (dirInfo.Exists && dirInfo.GetFiles().Count() <= 0)
                            {
                                // This non-recursive delete runs only when the folder has no
                                // files; a folder that still has subfolders throws, and the catch
                                // skips it.
                                Directory.Delete($@"{filePath}{Path.DirectorySeparatorChar}{file}");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        internal static void DeleteOldestFile(string rootFolderPath)
        {
            var dirdates = new List<DateTime>();
            var parentDirInfo = new DirectoryInfo(rootFolderPath);
            foreach (var dir in parentDirInfo.GetDirectories())
            {
                DateTime dirDate;
                if (DateTime.TryParseExact(dir.Name, Date_Folder_Format, null, DateTimeStyles.None, out dirDate))
                {
                    dirdates.Add(dirDate);
                }
            }
            // Walks date folders oldest first and deletes only the earliest-created file in the
            // first folder that has any files.
            dirdates.Sort((a, b) => a.CompareTo(b));

            if (dirdates.Any())
            {
                foreach (var sDirDate in dirdates)
                {
                    DirectoryInfo folder = new DirectoryInfo($@"{rootFolderPath}{Path.DirectorySeparatorChar}{sDirDate.ToString(Date_Folder_Format)}");
                    var allFiles = folder.GetFiles().ToList();
                    allFiles = allFiles.OrderBy(file => file.CreationTime).ToList();
                    if (allFiles.Any())
                    {
                        int fileCount = allFiles.Count();
                        File.Delete(allFiles.First().FullName);
                        // If that file was the folder's last one, the now-empty folder is removed
                        // as well; empty folders passed over earlier are left alone.
                        if (fileCount == 1)
                        {
                            folder.Delete();
                        }
                        return;
                    }
                }
            }
        }

        internal static bool IsMessagesAvailableToSend(string folderPath, int sendThresholdInSeconds)
        {
            bool isMessagesToSend = false;
            var dirdates = new List<DateTime>();
            var parentDirInfo = new DirectoryInfo(folderPath);
            foreach (var dir in parentDirInfo.GetDirectories())
            {
                DateTime dirDate;
                if (DateTime.TryParseExact(dir.Name, Date_Folder_Format, null, DateTimeStyles.None, out dirDate))
                {
                    // A folder name parses to midnight of its date, which is compared with the
                    // current UTC time. Example: a threshold of 86400 admits only folders dated
                    // yesterday or earlier, and 0 admits every folder up to today.
                    if ((DateTime.UtcNow - dirDate).TotalSeconds >= sendThresholdInSeconds)
                    {
                        dirdates.Add(dirDate);
                    }
                }
            }
            dirdates.Sort((a, b) => a.CompareTo(b));
            foreach (var dirDate in dirdates)
            {
                try
                {
                    // Returns true at the first qualifying folder that has a file directly inside;
                    // unreadable folders are skipped.
                    if (new DirectoryInfo($@"{folderPath}{Path.DirectorySeparatorChar}{dirDate.ToString(Date_Folder_Format)}").GetFiles("*", SearchOption.TopDirectoryOnly).Count() > 0)
                    {
                        isMessagesToSend = true;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            return isMessagesToSend;
        }

        internal static bool CheckPathAccess(string path)
        {
            try
            {
                // Tests write access by writing and deleting a file with a random name; any
                // failure is logged and reported as false.
                var filePath = $@"{path}{Path.DirectorySeparatorChar}{Guid.NewGuid()}.txt";
                SecureFileHelper.WriteAllBytesSecure(filePath, Encoding.UTF8.GetBytes("test"));
                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Path access error", ex);
                return false;
            }
        }

        internal static byte[] GetCompressedXmlFile(string filePath)
        {
            try
            {
                // A null XmlResolver stops the loader from fetching external resources referenced
                // by the document.
                var doc = new XmlDocument { XmlResolver = null };
                if (FileExists(filePath))
                {
                    doc.Load(filePath);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // leaveOpen is true so the memory stream is still usable after the GZip
                        // stream is disposed, and that disposal must come first so all compressed
                        // data is flushed before ToArray.
                        using (System.IO.Compression.GZipStream gZipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Compress, true))
                        {
                            gZipStream.Write(Encoding.UTF8.GetBytes(doc.OuterXml), 0, Encoding.UTF8.GetBytes(doc.OuterXml).Length);
                        }
                        return memoryStream.ToArray();
                    }
                }
                // Reached only when the file does not exist; that case and any exception both
                // return null.
                SDKLogger.Error("File cannot be accesed access - " + filePath);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("File access error", ex);
            }
            return null;
        }

        /// <summary>
        /// Save Error Profile Policy
        /// </summary>
        /// <param name="path">Root Path</param>
        /// <param name="apiKey">Api Key Id</param>
        /// <param name="errorPolicy">Error Profile policy</param>
        public static void SaveErrorProfile(string path, string apiKey, ShutdownPolicy errorPolicy)
        {
            // currentOperation records the last step reached, so the log shows where the error
            // came from before it is rethrown.
            string currentOperation = string.Empty;
            try
            {
                string profilePath = $@"{GetFolderPath(path, apiKey)}{Path.DirectorySeparatorChar}{SettingHelper.GetShutdownPolicyFileName()}";
                currentOperation = "Check if Error profile file exists";
                if (FileExists(profilePath))
                {
                    currentOperation = "Get Error profile Data";
                    var lastSuccessData = GetErrorProfileFromFile(profilePath);
                    // Both branches, like the missing-file branch, write the new policy, so the
                    // stored policy is replaced whether or not it has expired.
                    if (lastSuccessData != null && lastSuccessData.HasExpired)
                    {
                        SaveErrorProfile(errorPolicy, profilePath);
                    }
                    else
                    {
                        SaveErrorProfile(errorPolicy, profilePath);
                    }
                }
                else
                {
                    SaveErrorProfile(errorPolicy, profilePath);
                }
            }
            catch (Exception ex)
            {
                SDKLogger.Error($"Refresh Error Policy : {currentOperation}", ex);
                throw;
            }
        }

        public static void RemoveErrorProfile(string path, string apiKey)
        {
            string currentOperation = string.Empty;
            try
            {
                // Unlike SaveErrorProfile, failures here are only logged and never rethrown.
                string profilePath = $@"{GetFolderPath(path, apiKey)}{Path.DirectorySeparatorChar}{SettingHelper.GetShutdownPolicyFileName()}";
                currentOperation = "Check if Error profile file exists";
                if (FileExists(profilePath))
                {
                    File.Delete(profilePath);
                }
            }
            catch (Exception ex)
            {
                SDKLogger.Error($"Remove Error Policy - {currentOperation}", ex);
            }
        }

        internal static string GetFolderPath(string folderPath, string apiKey)
        {
            // Builds root/subfolder for the key; CheckPath creates the folder and tests it with a
            // write, and a failure throws DirectoryNotFoundException wrapping an
            // AccessViolationException.
            var completePath = $@"{folderPath}{Path.DirectorySeparatorChar}{SettingHelper.GetSubFolderName(apiKey)}";
            if (!CheckPath(completePath))
            {
                throw new DirectoryNotFoundException($"Folder Path ({completePath}) not accessible",
                    new AccessViolationException($"Folder Path({completePath}) not accessible"));
            }
            return completePath;
        }

        /// <summary>
        /// Read Error Policy from file
        /// </summary>
        internal static ShutdownPolicy GetErrorProfileFromFile(string path)
        {
            ShutdownPolicy policyData = null;
            lock (_errorProfileLock)
            {
                SecureString passbuff = new SecureString();
                try
                {
                    // Same pattern as GetDeviceProfileFromFile: a missing, undecryptable or
                    // invalid file is deleted and null is returned.
                    passbuff = GetEncryptedMessageFromFile(path);
                    XmlSerializer serialiser = new XmlSerializer(typeof(ShutdownPolicy));
                    using (StringReader sr = new StringReader(new NetworkCredential("", passbuff).Password))
                    {
                        policyData = (ShutdownPolicy)serialiser.Deserialize(sr);
                        sr.Close();
                    }
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
            }
            return policyData;
        }

        /// <summary>
        /// Save Error Profile file
        /// </summary>
        internal static void SaveErrorProfile(ShutdownPolicy data, string filePath)
        {
            // Shares _errorProfileLock with the reader, so a read never sees a partly written
            // policy file.
            lock (_errorProfileLock)
            {
                string xmlContent = null;
                SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(filePath));
                var serialiser = new XmlSerializer(typeof(ShutdownPolicy));
                using (var sww = new CustomStringWriter())
                {
                    serialiser.Serialize(sww, data);
                    xmlContent = sww.ToString();
                }
                {
                    byte[] encryptedMessage = QueueMessageClient.GetInstance().SDKPlatformClient.ProtectData(xmlContent, DataProtectionScope.LocalMachine);
                    File.WriteAllBytes(filePath, encryptedMessage);
                }
            }
        }

        internal static bool CheckPath(string path)
        {
            try
            {
                // Creates the folder if needed, then proves it writable; an exception from either
                // step yields false.
                SecureFileHelper.CreateSecureDirectory(path);
                return CheckPathAccess(path);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
