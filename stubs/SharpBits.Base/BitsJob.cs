// Stand-in for SharpBits.Base BitsJob: a download job of one file, fetched over HTTP in byte ranges into a temporary file beside the local name (renamed to it by Complete), with the BITS job states, progress, suspend, resume, cancel and retries after transient errors.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace SharpBits.Base
{
    public sealed class BitsJob
    {
        private const int RangeSize = 64 * 1024;

        private readonly object _lock = new object();
        private readonly JobProgress _progress = new JobProgress { BytesTotal = ulong.MaxValue };
        private JobState _state = JobState.Suspended;
        private BitsError _error;
        private string _remoteName;
        private string _localName;
        private string _tempName;
        // Suspend, Cancel and Resume move to a new generation; a transfer of an older one stops.
        private int _generation;
        private HttpWebRequest _request;
        private DateTime _lastProgress;

        internal BitsJob(string displayName)
        {
            JobId = Guid.NewGuid();
            DisplayName = displayName;
            Priority = JobPriority.Normal;
            NoProgressTimeout = 1209600;
            MinimumRetryDelay = 600;
            ProxySettings = new ProxySettings();
        }

        public Guid JobId { get; }
        public string DisplayName { get; }
        public NotificationFlags NotificationFlags { get; set; }
        public JobPriority Priority { get; set; }
        public uint NoProgressTimeout { get; set; }
        public uint MinimumRetryDelay { get; set; }
        public ProxySettings ProxySettings { get; }

        public JobState State
        {
            get { lock (_lock) return _state; }
        }

        /// <summary>A snapshot of the bytes transferred so far.</summary>
        public JobProgress Progress
        {
            get { lock (_lock) return new JobProgress { BytesTotal = _progress.BytesTotal, BytesTransferred = _progress.BytesTransferred }; }
        }

        /// <summary>The last error, null when there is none.</summary>
        public BitsError Error
        {
            get { lock (_lock) return _error; }
        }

        public void AddFile(string remoteName, string localName)
        {
            lock (_lock)
            {
                if (_remoteName != null)
                {
                    // Real BITS jobs can hold many files; this stub throws NotSupportedException
                    // on a second AddFile.
                    throw new NotSupportedException("The stand-in's jobs hold one file");
                }

                _remoteName = new Uri(remoteName).AbsoluteUri;
                _localName = Path.GetFullPath(localName);
                _tempName = Path.Combine(Path.GetDirectoryName(_localName), "BIT" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant() + ".tmp");
            }
        }

        /// <summary>Starts a new or suspended job, or retries one in error, from the bytes it has.</summary>
        public void Resume()
        {
            lock (_lock)
            {
                if (_state == JobState.Acknowledged || _state == JobState.Cancelled)
                {
                    throw InvalidState("Resume");
                }

                if (_state != JobState.Suspended && _state != JobState.Error && _state != JobState.TransientError)
                {
                    return;
                }

                if (_remoteName == null)
                {
                    throw new InvalidOperationException("The job has no file (BG_E_EMPTY)");
                }

                _state = JobState.Queued;
                _error = null;
                _lastProgress = DateTime.UtcNow;
                var generation = Stop();
                // The transfer runs on a background thread of this process and ends with it,
                // whereas the BITS service keeps a job transferring after the calling process
                // exits.
                new Thread(() => Transfer(generation)) { IsBackground = true, Name = "BITS " + DisplayName }.Start();
            }
        }

        public void Suspend()
        {
            lock (_lock)
            {
                if (_state == JobState.Acknowledged || _state == JobState.Cancelled)
                {
                    throw InvalidState("Suspend");
                }

                Stop();
                _state = JobState.Suspended;
            }
        }

        /// <summary>Stops the job and deletes what it transferred; a finished job stays as it is.</summary>
        public void Cancel()
        {
            lock (_lock)
            {
                if (_state == JobState.Acknowledged || _state == JobState.Cancelled)
                {
                    return;
                }

                Stop();
                _state = JobState.Cancelled;
                if (_tempName != null && File.Exists(_tempName))
                {
                    File.Delete(_tempName);
                }
            }
        }

        /// <summary>Hands the transferred file to its local name.</summary>
        public void Complete()
        {
            lock (_lock)
            {
                if (_state != JobState.Transferred)
                {
                    // The real Complete on a job that is not fully transferred keeps the files
                    // already finished and cancels the rest; this stub throws instead.
                    throw InvalidState("Complete");
                }

                if (File.Exists(_localName))
                {
                    File.Delete(_localName);
                }
                File.Move(_tempName, _localName);
                _state = JobState.Acknowledged;
            }
        }

        private static InvalidOperationException InvalidState(string call) =>
            new InvalidOperationException(call + ": the requested action is not allowed in the current job state (BG_E_INVALID_STATE)");

        /// <summary>Ends the running transfer (under the lock) and returns the new generation.</summary>
        private int Stop()
        {
            _request?.Abort();
            _request = null;
            return ++_generation;
        }

        private void Transfer(int generation)
        {
            while (true)
            {
                HttpWebRequest request;
                long offset;
                lock (_lock)
                {
                    if (generation != _generation)
                    {
                        return;
                    }

                    if (_state == JobState.Queued)
                    {
                        _state = JobState.Connecting;
                    }

                    offset = (long)_progress.BytesTransferred;
                    request = (HttpWebRequest)WebRequest.Create(_remoteName);
                    request.AddRange(offset, offset + RangeSize - 1);
                    var proxy = ProxySettings.ProxyList?.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (proxy != null && proxy.Length > 0)
                    {
                        request.Proxy = new WebProxy(proxy[0]);
                    }
                    _request = request;
                }

                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var body = response.GetResponseStream())
                    {
                        // A server that ignores the range sends the whole file.
                        var partial = response.StatusCode == HttpStatusCode.PartialContent;
                        var total = partial ? RangeTotal(response.Headers["Content-Range"]) : response.ContentLength;
                        var position = partial ? offset : 0;
                        var buffer = new byte[16 * 1024];
                        int read;
                        do
                        {
                            read = body.Read(buffer, 0, buffer.Length);
                            lock (_lock)
                            {
                                if (generation != _generation)
                                {
                                    return;
                                }

                                using (var file = new FileStream(_tempName, position == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    file.Position = position;
                                    file.Write(buffer, 0, read);
                                    file.SetLength(position + read);
                                }
                                position += read;
                                _progress.BytesTransferred = (ulong)position;
                                _progress.BytesTotal = total >= 0 ? (ulong)total : ulong.MaxValue;
                                _lastProgress = DateTime.UtcNow;
                                _state = JobState.Transferring;
                            }
                        }
                        while (read > 0);

                        lock (_lock)
                        {
                            if (generation != _generation)
                            {
                                return;
                            }

                            // The end: all of a known size, a whole-file answer, or a range shorter than asked.
                            if ((total >= 0 && position >= total) || !partial || (total < 0 && position - offset < RangeSize))
                            {
                                _progress.BytesTotal = (ulong)position;
                                _state = JobState.Transferred;
                                _request = null;
                                return;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var status = (e as WebException)?.Response is HttpWebResponse failed ? (int)failed.StatusCode : 0;
                    lock (_lock)
                    {
                        if (generation != _generation)
                        {
                            return;
                        }

                        var local = e is IOException || e is UnauthorizedAccessException;
                        var error = new BitsError
                        {
                            ErrorContext = local ? ErrorContext.LocalFile : status != 0 ? ErrorContext.RemoteFile : ErrorContext.GeneralTransport,
                            Description = status != 0 ? $"HTTP status {status}: {((HttpWebResponse)((WebException)e).Response).StatusDescription}" : e.Message,
                            ContextDescription = local ? "The error occurred while the local file was being processed."
                                : status != 0 ? "The error occurred while the remote file was being processed."
                                : "The error occurred in the transport layer. The client could not connect to the server."
                        };
                        _error = error;
                        _request = null;
                        // A local file error or a refusal of the server (4xx) is final; the others are retried.
                        if (local || (status >= 400 && status < 500) || (DateTime.UtcNow - _lastProgress).TotalSeconds >= NoProgressTimeout)
                        {
                            _state = JobState.Error;
                            return;
                        }
                        _state = JobState.TransientError;
                    }

                    var retry = DateTime.UtcNow.AddSeconds(MinimumRetryDelay);
                    while (DateTime.UtcNow < retry)
                    {
                        Thread.Sleep(100);
                        lock (_lock)
                        {
                            if (generation != _generation)
                            {
                                return;
                            }
                        }
                    }
                    lock (_lock)
                    {
                        if (generation != _generation)
                        {
                            return;
                        }
                        _state = JobState.Queued;
                    }
                }
            }
        }

        /// <summary>The size in "bytes first-last/size"; -1 when the server does not say.</summary>
        private static long RangeTotal(string contentRange)
        {
            var slash = contentRange?.LastIndexOf('/') ?? -1;
            return slash >= 0 && long.TryParse(contentRange.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var total) ? total : -1;
        }
    }
}
