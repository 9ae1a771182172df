/*
 * Runs as a Quartz job that reads a folder path and an API key from its job data map and refreshes
 * the device profile with them. A folder-path failure is logged and rethrown. Any other exception
 * is logged and swallowed, so the job still completes.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Quartz will not run two instances of this job key at once, and it saves the job data map
    /// again after each run.
    /// </summary>
    [DisallowConcurrentExecution]
    [PersistJobDataAfterExecution]
    class DeviceProfileJob : IJob
    {
        public const string Key_Folder_Path = "setting-FolderPath";
        public const string Key_Config_ApiKey = "config-ApiKey";

        Task IJob.Execute(IJobExecutionContext context)
        {
            var jobDesc = "Profile Job Setup";
            string folderPath = null;
            try
            {
                //Getting the details from data package
                JobKey jobKey = context.JobDetail.Key;
                JobDataMap dataMap = context.JobDetail.JobDataMap;
                // GetString returns null when the key is missing, so MessageHelper receives null
                // in that case.
                folderPath = dataMap.GetString(Key_Folder_Path);
                string apikey = dataMap.GetString(Key_Config_ApiKey);
                MessageHelper.RefreshDeviceProfile(folderPath, apikey);
            }
            catch (FolderPathException ex)
            {
                SDKLogger.Error(jobDesc, ex);
                // This rethrow happens synchronously, before any Task is returned, so Quartz sees
                // the exception directly instead of a faulted task.
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure ends here, and the method still returns a completed task.
                SDKLogger.Error(jobDesc, ex);
            }
            return Task.CompletedTask;
        }
    }
}
