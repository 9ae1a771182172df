/*
 * Holds the file names, folder names, API path, schema version and pause lengths used by the
 * message client, and resolves the root folder that all file work happens under. GetFolderPath
 * tries the caller's path first and the configured folder path second. For each one it creates the
 * directory and tests access, returns the first path that passes, and otherwise throws. The
 * getters return the private constants unchanged.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;
using System;
using System.IO;


namespace Torritix.Pla.P1.MessageClient
{
    internal class SettingHelper
    {
        private static object _externalConfigLock = new object();
        private const int Default_CleanupInterval = 960;

        #region Declare settings, working and state files extentions

        // Files
        private const string Platinum_Setting_Filename = "profile.xml";
        private const string Platinum_Shutdown_Filename = "errorprofile.xml";
        private const string Platinum_EventHub_Filename = "eventhubprofile.xml";
        private const string ExternalConfigName = "Platinum.config";
        private const string WorkingFolderName = "Working";
        private const string OfflineExceptionName = "OfflineError";
        private const string App_File_Ext = ".txt";

        private const string Default_WebSvc_GetEndpointInfo = "api/v{0}/GetEndpointInfo";
        private const string Api_Version = "2";
        private const string Schema_Version = "1.0.0.0";
        private const int Transient_Pause_Minutes = 240;
        private const int Permission_Pause_Minutes = 240;

        #endregion

        /// <summary>
        /// Creates the directory if needed, then checks access; an exception from either step
        /// counts as not accessible, so callers never see it.
        /// </summary>
        private static bool CheckPath(string path)
        {
            try
            {
                SecureFileHelper.CreateSecureDirectory(path);
                return FileHelper.CheckPathAccess(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports false instead of throwing when the existence check itself fails.
        /// </summary>
        private static bool CheckFileExists(string fileName)
        {
            try
            {
                return FileHelper.FileExists(fileName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Path and files properties

        /// <summary>
        /// Get folder path of external config or queue watcher
        /// </summary>
        /// <param name="folderPath">User defined folder path otherwise it will get from the platinum config file</param>
        /// <returns>Return the platinum root folder path to use for operations</returns>
        internal static string GetFolderPath(string folderPath)
        {
            bool isFolderPathAccessible = false;
            var platinumFolderPath = string.Empty;

            try
            {
                #region User defined folder path as first choice

                if (!String.IsNullOrWhiteSpace(folderPath))
                {
                    platinumFolderPath = folderPath;
                    if (CheckPath(platinumFolderPath))
                    {
                        isFolderPathAccessible = true;
                    }

                }

                #endregion

                #region check in set folder path from config property
                                
                // Configuration is read on every call, even after the caller's path has succeeded,
                // so QueueMessageClient._instance must exist first. The configured path is tried
                // only when the caller's path was missing or failed, and it then replaces that
                // path.
                if ((QueueMessageClient._instance.Configuration.FolderPath != null) &&  (!isFolderPathAccessible))
                {
                    platinumFolderPath = QueueMessageClient._instance.Configuration.FolderPath;
                    if (CheckPath(platinumFolderPath))
                    {
                        isFolderPathAccessible = true;
                    }
                }

                #endregion

                #region Raise exception if both path are null

                // The message names the last path tried. A failing caller path "D:\q" with no
                // configured path gives DirectoryNotFoundException naming D:\q. No path at all, or
                // a configured empty string, gives FolderPathException, and only that exception
                // makes SendMessageJob pause.
                if (!isFolderPathAccessible)
                {
                    if (string.IsNullOrEmpty(platinumFolderPath))
                    {
                        throw new FolderPathException("Platinum Folder Path (" + platinumFolderPath + ") not available", new ArgumentNullException("Platinum Folder Path (" + platinumFolderPath + ") not configured"));
                    }
                    else
                    {
                        throw new DirectoryNotFoundException("Platinum Folder Path (" + platinumFolderPath + ") not accessible", new AccessViolationException("Platinum Folder Path(" + platinumFolderPath + ") not accessible"));
                    }
                }

                #endregion

            }
            catch (DirectoryNotFoundException dirException)
            {
                SDKLogger.Error("GetFolderPath", dirException);
                throw;
            }
            catch (FolderPathException exFp)
            {
                SDKLogger.Error("GetFolderPath", exFp);
                throw;
            }
            catch (Exception ex)
            {
                SDKLogger.Error("GetFolderPath", ex);
                throw ex;
            }

            return platinumFolderPath;
        }

        #endregion

        #region Get private fields

        /// <summary>
        /// The per-key subfolder is the API key text itself, so each key's files sit in their own
        /// folder.
        /// </summary>
        internal static string GetSubFolderName(string apiKey)
        {
            return apiKey;
        }

        internal static string GetSettingsFileName()
        {
            return SettingHelper.Platinum_Setting_Filename;
        }

        internal static string GetEventHubProfileName()
        {
            return SettingHelper.Platinum_EventHub_Filename;
        }

        internal static string GetShutdownPolicyFileName()
        {
            return SettingHelper.Platinum_Shutdown_Filename;
        }

        internal static string GetWorkingFolderName()
        {
            return SettingHelper.WorkingFolderName;
        }

        internal static string GetOfflineExceptionName()
        {
            return OfflineExceptionName;
        }

        internal static string GetApplicationFileExtention()
        {
            return App_File_Ext;
        }

        /// <summary>
        /// Fills the version into the template: with Api_Version "2" the result is
        /// api/v2/GetEndpointInfo.
        /// </summary>
        internal static string GetApiPath()
        {
            return string.Format(Default_WebSvc_GetEndpointInfo, Api_Version);
        }

        internal static string GetSchemaVersion()
        {
            return Schema_Version;
        }

        /// <summary>
        /// Both pause durations are 240 minutes, so a paused job resumes four hours later.
        /// </summary>
        internal static int GetFilePermissionPauseDuration()
        {
            return Permission_Pause_Minutes;
        }

        internal static int GetTransientPauseDuration()
        {
            return Transient_Pause_Minutes;
        }
        #endregion
    }
}
