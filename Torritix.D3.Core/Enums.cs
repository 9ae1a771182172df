using System;

namespace Torritix.D3.Core
{
    /// <summary>
    /// Execution status of a client application item - to help in uniform tracking
    /// </summary>
    [Serializable]
    public enum ClientApplicationAutoDownloadStatus
    {
        Unknown = 0,
        AutoDownloadStarted = 1,
        AutoDownloadSuccessful = 2,
        AutoDownloadFailed = 3
    }

    [Serializable]
    public enum ErrorSeverity
    {
        /// <summary>
        /// Task fails and cannot be completed, nonrecoverable.
        /// </summary>
        Critical = 0,
        High = 1,
        Medium = 2,
        /// <summary>
        /// Task failed but recoverable by user.
        /// </summary>
        Low = 3
    }

    /// <summary>
    /// if you update the enum numbers here, DB needs a corresponding update
    /// </summary>
    [Serializable]
    public enum ErrorType
    {
        Error = 0,
        Warning = 1,
        Info = 2
    }

    /// <summary>
    /// Flags for hash validation option, though `None` is defined in the enum, the others can be combined together to get a combination of results.
    /// e.g: to validate `sha256` and `md5` hash , <code>HashAlgorithm hash = HashAlgorithm.Sha256 | HashAlgorithm.Md5</code>
    /// </summary>
    [Serializable, Flags]
    public enum HashAlgorithm
    {
        None = 0,
        Sha256 = 1 << 0,
        Md5 = 1 << 1,
    }

    public enum OperatorEnum
    {
        NonDefined=0,
        Equal=13,
        NotEqual=35,
        LessThan=20,
        LessThanOrEqual=21,
        GreaterThan=15,
        GreaterThanOrEqual=16,
        Contains=200,
        ContainsNot=201,
        AndAlso=3,
        ExclusiveOr=14,
        OrElse=37

    }
    public enum PluginTaskState
    {
        Active = 0,
        Disabled = 10
    }
    /// <summary>
    /// Different templates that are available for different screens
    /// </summary>
    [Serializable]
    public enum UiTemplateIdentifier
    {
        Unknown = 0,
        TemplateOne = 1,
        TemplateTwo = 2,
        TemplateThree = 3,
        TemplateFour = 4
    }

    [Serializable]
    public enum DataType
    {
        String = 0,
        Number = 1,
        DateTime = 2,
        Boolean = 3,
        Int = 4,
        Date = 5
    }

    [Serializable]
    public enum MetadataScope
    {
        InstanceScope = 0
    }

    /// <summary>
    /// Status of a message from the server, as stored and reported back.
    /// </summary>
    [Serializable]
    public enum ServerMessageStatus
    {
        New = 0,
        Pending = 1,
        Queued = 2,
        InProgress = 3,
        Downloaded = 4,
        NotDownloaded = 5,
        NotInstalled = 6,
        Expired = 7,
        Future = 8,
        Retry = 9,
        Error = 10,
        ExecutionError = 11,
        ErrorCorrected = 12,
        FailFast = 13,
        RulesCheckFailed = 14,
        ReceivedInvalid = 15,
        VersionUpdated = 16,
        Cancelled = 17
    }

    [Serializable]
    public enum DownloadStatus
    {
        Unknown = 0,
        Pending = 1,
        DownloadRequest = 2,
        Active = 3,
        Downloading = 4,
        DownloadInProgress = 5,
        Paused = 6,
        Complete = 7,
        DownloadSuccess = 8,
        Failed = 9,
        Cancelled = 10,
        TorritixSignatureCheckFailed = 11
    }

    [Serializable]
    public enum HashType
    {
        None = 0,
        SHA256 = 1
    }

    [Serializable]
    public enum InstallStatus
    {
        Pending = 0,
        Installing = 1,
        Installed = 2,
        InstallFailed = 3,
        Failed = 4,
        DownloadFailed = 5,
        DownloadCompleted = 6,
        Cancelled = 7
    }

    [Serializable]
    public enum ClientApplicationStatus
    {
        Available = 0,
        Pending = 1,
        Predownloading = 2,
        ScheduledManualRedeeming = 3,
        Installing = 4,
        Installed = 5,
        InstallFailed = 6,
        Redeemed = 7,
        Guiding = 8,
        Completed = 9
    }

    [Serializable]
    public enum PluginState
    {
        Enabled = 0,
        Disabled = 10,
        Selected = 20
    }

    [Serializable]
    public enum UiTemplateTypeEnum
    {
        Software = 0
    }
}
