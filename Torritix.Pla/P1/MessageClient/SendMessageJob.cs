/*
 * Runs as a Quartz job that sends one batch of stored events each time it fires. It rebuilds the
 * client configuration and decryption helper from the job data map, then passes them with the
 * folder path and batch size to MessageHelper.SendBatchEvents. Folder, permission, proxy, network
 * or offline failures replace the trigger with a long pause and are rethrown; any other failure is
 * dropped, so the run counts as successful.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Quartz saves data-map changes after each run and never runs two instances of this job key at
    /// once, so batches are not sent concurrently.
    /// </summary>
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class SendMessageJob : IJob
    {
        #region Key config and setting

        public const string Key_Config_ApiKey = "config-ApiKey";
        public const string Key_Config_SecretKey = "config-SecretKey";
        public const string Key_Config_Timeout = "config-Timeout";
        public const string Key_Config_WebSvcEndPoint = "config-WebSvcEndPoint";
        public const string Key_Config_DecryptionCallback = "config-DecryptionCallback";
        public const string Key_Config_Proxy = "config-Proxy";
        public const string Key_Config_AppVersion = "config-AppVersion";       
        public const string Key_Batch_Size = "setting-Batch-Size";
        public const string Key_Instance_Name = "setting-Instance-Name";
        public const string Key_Folder_Path = "setting-FolderPath";
        
        #endregion Key config and setting

        Task IJob.Execute(IJobExecutionContext context)
        {
            try
            {
                JobKey key = context.JobDetail.Key;
                JobDataMap dataMap = context.JobDetail.JobDataMap;
                MessageClientConfiguration config = new MessageClientConfiguration
                {
                    ApiKey = dataMap.GetString(Key_Config_ApiKey),
                    SecretKey = dataMap.GetString(Key_Config_SecretKey),
                    WebSvcEndPoint = dataMap.GetString(Key_Config_WebSvcEndPoint),
                    Timeout = Utility.StringToInt(dataMap.GetString(Key_Config_Timeout)),
                    UserProxy = (ProxySettings)dataMap.Get(Key_Config_Proxy),
                    ApplicationVersion = dataMap.GetString(Key_Config_AppVersion)
                };
                                
                DecryptionHelper decHelper = (DecryptionHelper)dataMap.Get(Key_Config_DecryptionCallback);

                // A missing batch size gives 0 through Convert.ToInt32, and non-numeric text
                // throws FormatException, which the last catch drops unless the exception carries
                // the offline marker.
                MessageHelper.SendBatchEvents(
                    config,
                    dataMap.GetString(Key_Folder_Path),
                    Convert.ToInt32(dataMap.GetString(Key_Batch_Size)),
                    decHelper
                    );                
            }
            catch (FolderPathException)
            {
                RescheduleJob(context, SettingHelper.GetFilePermissionPauseDuration());                
                throw;
            }
            catch (ProxySettingException)
            {
                // ProxySettingException derives from WebException, so it has to be caught before
                // the WebException clause; both lead to the same transient pause.
                RescheduleJob(context, SettingHelper.GetTransientPauseDuration());                
                throw;
            }
            catch (ServicePolicyException)
            {
                
                // A service policy error is passed on without a pause, which leaves the regular
                // trigger in place.
                throw;
            }
            catch (WebException)
            {
                RescheduleJob(context, SettingHelper.GetTransientPauseDuration());                
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                RescheduleJob(context, SettingHelper.GetFilePermissionPauseDuration());                
                throw;
            }
            catch (Exception ex)
            {
                // Only exceptions whose Data holds an entry under the offline marker name cause a
                // pause and rethrow; all others are swallowed and the job returns a completed
                // task.
                if (ex.Data.Count > 0 && ex.Data[SettingHelper.GetOfflineExceptionName()] != null)
                {
                    RescheduleJob(context, SettingHelper.GetTransientPauseDuration());                    
                    throw ex;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the trigger stored as messageTrigger in group jobs with one that first fires
        /// durationInMinutes from now and then repeats at the batch interval. With the 240-minute
        /// pauses the next send comes four hours later. If no trigger is stored under that key,
        /// Quartz reschedules nothing.
        /// </summary>
        private void RescheduleJob(IJobExecutionContext context, double durationInMinutes)
        {
            var trigger = TriggerBuilder.Create()
                .WithIdentity("messageTrigger", "jobs")
                .StartAt(DateTime.UtcNow.AddMinutes(durationInMinutes))
                .WithSimpleSchedule(x =>
                {
                    var intervalSeconds = PlatinumBatchOptions._instance.BatchSendIntervalInSeconds;
                    x.WithIntervalInSeconds(intervalSeconds).RepeatForever();
                })
                .Build();

            context.Scheduler.RescheduleJob(trigger.Key, trigger);
        }
    }
}
