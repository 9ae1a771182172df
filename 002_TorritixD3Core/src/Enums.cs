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

    public enum OperatorSlector
    {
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
}
