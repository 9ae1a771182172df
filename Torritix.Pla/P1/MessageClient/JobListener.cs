/*
 * Implements a Quartz job listener that logs each job's veto, start and completion. When a job
 * finishes with an exception, the listener raises Exception_Reached with that exception. When the
 * job whose key name is "refreshProfile" succeeds, it raises Reload_Profile with the folder path
 * taken from the job data map under "setting-FolderPath". Subscribers must attach to these events
 * to react; with none attached, the listener only logs.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    internal class JobListener : IJobListener
    {
        /// <summary>
        /// Quartz identifies the listener by this name when it is registered.
        /// </summary>
        public string Name
        {
            get
            {
                return "JobListener";
            }
        }

        public delegate void ExceptionReachedEventHandler(object sender, ExceptionReachedEventArgs e);

        public delegate void ReloadInMemoryProfiles(string path);

        public event ExceptionReachedEventHandler Exception_Reached;

        public event ReloadInMemoryProfiles Reload_Profile;

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct)
        {
            SDKLogger.Info(string.Format("Job Vetoed: {0}", context.JobDetail.Key));
            return Task.CompletedTask;
        }

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct)
        {
            SDKLogger.Info(string.Format("Job To Be Executed: {0}", context.JobDetail.Key));
            return Task.CompletedTask;
        }

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken ct)
        {
            JobDataMap data = context.JobDetail.JobDataMap;
            if (jobException != null)
            {
                SDKLogger.Info(string.Format("Job Exception: {0} -> {1}", context.JobDetail.Key, jobException.Message));
                Exception_Reached?.Invoke(this, new ExceptionReachedEventArgs(jobException));
            }
            else
            {
                SDKLogger.Info(string.Format("Job Was Executed: {0}", context.JobDetail.Key));
                // The job is matched by key name only, so renaming that job stops profile reloads.
                if (context.JobDetail.Key.Name == "refreshProfile")
                {
                    Reload_Profile?.Invoke(data.GetString("setting-FolderPath"));
                    SDKLogger.Info("In Memory device profile job Was Executed");
                }
            }
            return Task.CompletedTask;
        }
    }

}
