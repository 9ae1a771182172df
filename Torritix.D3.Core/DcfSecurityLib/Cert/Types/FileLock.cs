/*
 * Keeps a FileStream open on an existing file for as long as the lock is held, so the access and
 * share modes given to that stream decide what other openers may do with the file. Lock and Unlock
 * both guard the single _file field with one sync object and repeat calls do nothing: a second
 * Lock keeps the first stream, and Unlock on an unlocked instance just returns. Dispose calls
 * Unlock, ignores any failure from it, and then drops whatever stream is left.
 */
using System;
using System.IO;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class FileLock : IFileLock
    {
        private static readonly FileLockOptions DefaultFileLockOptions = new FileLockOptions();
        public string Filepath { get; }
        /// <summary>
        /// Lock state comes only from whether a stream is held; no separate flag exists.
        /// </summary>
        public bool Locked => _file != null;

        /// <summary>
        /// Null while unlocked.
        /// </summary>
        public SafeFileHandle FileHandle => _file?.SafeFileHandle;

        public FileLock(string filepath, bool lockNow = false, IFileLockOptions lockOptions = null)
        {
            if (filepath == null)
            {
                throw new ArgumentNullException(nameof(filepath), "filepath cannot be null");
            }

            // Null is checked first so that it raises ArgumentNullException, while an empty or
            // whitespace path raises ArgumentException.
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException("filepath is not a valid path", nameof(filepath));
            }

            Filepath = filepath;

            if (lockNow)
            {
                Lock(lockOptions ?? DefaultFileLockOptions);
            }
        }

        public void Lock()
        {
            Lock(DefaultFileLockOptions);
        }

        public void Lock(IFileLockOptions lockOptions)
        {
            if (lockOptions == null)
            {
                throw new ArgumentNullException(nameof(lockOptions), "lockOptions cannot be null");
            }

            lock (_fileSyncObject)
            {
                // An existing lock is kept as it is, even when lockOptions differ from the ones
                // used to take it.
                if (Locked)
                {
                    return;
                }

                try
                {
                    // FileMode.Open makes a missing file fail here instead of creating it, and any
                    // failure is wrapped in an IOException that names the path.
                    _file = new FileStream(Filepath, FileMode.Open, lockOptions.FileAccess, lockOptions.FileShare);
                }
                catch (Exception e)
                {
                    throw new IOException("Failed to lock file: '" + Filepath + "'", e);
                }
            }
        }


        public void Unlock()
        {
            lock (_fileSyncObject)
            {
                if (!Locked)
                {
                    return;
                }

                try
                {
                    _file.Dispose();
                    // Cleared only after Dispose succeeds, so if Dispose throws, _file stays set
                    // and Locked stays true.
                    _file = null;
                }
                catch (Exception e)
                {
                    throw new IOException("Failed to unlock file: '" + Filepath + "'", e);
                }
            }
        }

        private readonly object _fileSyncObject = new object();
        private FileStream _file;

        #region Dispose/Destruction

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // When disposing is false, nothing is released.
            if (!disposing)
            {
                return;
            }

            // It is important that Unlock handles already freed or NULL critical members
            // following an unlock operation, as Unlock may be called from Dispose
            try
            {
                Unlock();
            }
            catch (Exception)
            {
                // swallow
            }


            // Handles the case where Unlock threw and left _file set.
            _file?.Dispose();
            _file = null;
        }
        #endregion
    }
}
