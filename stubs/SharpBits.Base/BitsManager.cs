// Stand-in for SharpBits.Base BitsManager, BitsJobs and the BITS enums and records the download plug-in reads: the jobs live in this process (BITS keeps them in a system service), so they outlive every BitsManager but not the process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpBits.Base
{
    public enum JobType
    {
        Download,
        Upload,
        UploadReply
    }

    public enum JobState
    {
        Queued,
        Connecting,
        Transferring,
        Suspended,
        Error,
        TransientError,
        Transferred,
        Acknowledged,
        Cancelled
    }

    public enum JobPriority
    {
        Foreground,
        High,
        Normal,
        Low
    }

    [Flags]
    public enum NotificationFlags
    {
        JobTransferred = 1,
        JobErrorOccured = 2,
        NotificationDisabled = 4,
        JobModified = 8
    }

    public enum ErrorContext
    {
        None,
        Unknown,
        GeneralQueueManager,
        QueueManagerNotification,
        LocalFile,
        RemoteFile,
        GeneralTransport,
        RemoteApplication
    }

    public sealed class JobProgress
    {
        /// <summary>ulong.MaxValue while the size is not known yet (BG_SIZE_UNKNOWN).</summary>
        public ulong BytesTotal { get; internal set; }
        public ulong BytesTransferred { get; internal set; }
    }

    public sealed class BitsError
    {
        public ErrorContext ErrorContext { get; internal set; }
        public string Description { get; internal set; }
        public string ContextDescription { get; internal set; }
    }

    public sealed class ProxySettings
    {
        /// <summary>"http://host:port" entries separated by spaces; the first is used.</summary>
        public string ProxyList { get; set; }
    }

    /// <summary>The current user's jobs by id.</summary>
    public sealed class BitsJobs : Dictionary<Guid, BitsJob>
    {
    }

    public sealed class BitsManager : IDisposable
    {
        private static readonly List<BitsJob> Jobs = new List<BitsJob>();

        /// <summary>A new job, suspended until Resume.</summary>
        public BitsJob CreateJob(string displayName, JobType jobType)
        {
            if (jobType != JobType.Download)
            {
                throw new NotSupportedException("Only download jobs are supported");
            }

            var job = new BitsJob(displayName);
            lock (Jobs)
            {
                Jobs.RemoveAll(j => j.State == JobState.Acknowledged || j.State == JobState.Cancelled);
                Jobs.Add(job);
            }
            return job;
        }

        /// <summary>The jobs not yet completed or cancelled.</summary>
        public BitsJobs EnumJobs()
        {
            var jobs = new BitsJobs();
            lock (Jobs)
            {
                foreach (var job in Jobs.Where(j => j.State != JobState.Acknowledged && j.State != JobState.Cancelled))
                {
                    jobs.Add(job.JobId, job);
                }
            }
            return jobs;
        }

        public void Dispose()
        {
        }
    }
}
