/*
 * Keeps the newest unexpired shutdown policy in the shared static _shutdownPolicy. The policy is
 * loaded from a file in a subfolder of the given path named after the configured API key. Loads
 * run under a lock, so concurrent callers apply one update at a time; any failure is logged with
 * the step that failed and rethrown.
 */
using System;

namespace Torritix.Pla.P1.MessageClient
{
    using Torritix.Pla.P1.Common;
    using System.IO;
    using System.Net.Http;

    internal class ServicePolicyHelper
    {
        private static object _errorProfileLock = new object();
        internal static ShutdownPolicy _shutdownPolicy = null;
        internal static void LoadShutdownPolicy(string path)
        {
            ShutdownPolicy shutdownPolicy = null;
            var currentOperation = string.Empty;
            try
            {
                lock (_errorProfileLock)
                {
                    currentOperation = "Build Error Profile Path";
                    var errorProfilePath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(QueueMessageClient._instance.Configuration.ApiKey) + Path.DirectorySeparatorChar + SettingHelper.GetShutdownPolicyFileName();

                    currentOperation = "Get Error Profile";
                    if (FileHelper.FileExists(errorProfilePath))
                    {
                        shutdownPolicy = FileHelper.GetErrorProfileFromFile(errorProfilePath);

                        // An unexpired cached policy whose CreatedUtc matches the file's is kept
                        // and the method returns early.
                        if (_shutdownPolicy != null && !_shutdownPolicy.HasExpired)
                        {
                            if (shutdownPolicy.CreatedUtc == _shutdownPolicy.CreatedUtc)
                                return;
                        }
                    }

                    // Only an unexpired policy replaces the cache; a missing file or an expired
                    // file leaves the previous value in place, even when that value has expired.
                    if (shutdownPolicy != null && !shutdownPolicy.HasExpired)
                    {
                        _shutdownPolicy = shutdownPolicy;                        
                    }
                }
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Load Error Profiles:" + currentOperation, ex);
                throw;
            }
        }
    }
}
