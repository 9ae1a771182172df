using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// Holds a file open through a handle, so disposal is expected to release the lock.
    /// </summary>
    public interface IFileLock : IDisposable
    {
        /// <summary>
        /// Filepath of the file to lock
        /// </summary>
        string Filepath { get; }

        /// <summary>
        /// File Handle of the file to be locked
        /// </summary>
        SafeFileHandle FileHandle { get; }

        /// <summary>
        /// Lock value
        /// </summary>
        bool Locked { get; }

        /// <summary>
        /// Locks the file 
        /// </summary>
        void Lock();

        /// <summary>
        /// Locks the file with the specified lock options
        /// </summary>
        void Lock(IFileLockOptions lockOptions);

        /// <summary>
        /// Unlocks the file
        /// </summary>
        void Unlock();
    }

    /// <summary>
    /// Access and share modes for Lock, using the System.IO FileAccess and FileShare enums.
    /// </summary>
    public interface IFileLockOptions
    {
        /// <summary>
        /// Access requested on the locked handle, for example read only.
        /// </summary>
        FileAccess FileAccess { get; set; }

        /// <summary>
        /// Sharing left to other openers while locked; a narrower share blocks more writers.
        /// </summary>
        FileShare FileShare { get; set; }
    }
}
