using System;

namespace Torritix.D3.Core.Common
{
    /// <summary>
    /// Defines the set of values that capture the result of a Rule or a collection of Rules.
    /// </summary>
    [Flags]
    public enum Outcome
    {
        /// <summary>
        ///  One or more rules have failed.
        /// </summary>
        Failed = 1 << 0,

        /// <summary>
        /// All rules have been successfully executed.
        /// </summary>
        Passed = 1 << 1,
        
        /// <summary>
        /// A rule(s) failed due to a non-validation error.
        /// For example a downloader has failed to download.
        /// </summary>
        TechnicalError = 1 << 2,

        /// <summary>
        /// A rule(s) failed due to a validation error.
        /// For example - Neon settings do not meet the criteria set by the plugin.
        /// </summary>
        ValidationError = 1 << 3,

        /// <summary>
        /// A rule(s) failed for a reason that does not qualify as a 
        /// Technical or Validation error.
        /// </summary>
        RuleFailure = 1 << 4,

        /// <summary>
        /// No rules have been executed.
        /// </summary>
        NotExecuted = 1 << 5,

        /// <summary>
        /// Occurs when a requested plugin does not exist.
        /// </summary>
        PluginDoesNotExist = 1 << 6,

        /// <summary>
        /// Occurs when a task supports a message template, but that
        /// message template is also supported by a subsequent task in
        /// task execution order. D3.Win executables have different 
        /// versions which support different set of message templates.
        /// For example - D3.InstallDownloader executable supports 
        /// interaction with MessageTemplate.InstallOrUpdatePluginV1,
        /// which allows D3.InstallDownloader to update Neon during 
        /// processing of an offer. However, a subsequent task - D3.Install 
        /// would also support interaction with MessageTemplate.InstallOrUpdatePluginV1 
        /// and does not allow such updates.
        /// It is assummed that any such 'overlap' is a developer error, 
        /// arising typically from a mismatch between versions of 
        /// D3.Win executables and specific XML messages to D3.Win executables.
        /// </summary>
        NewerTaskSupportsSameMessageTemplate = 1 << 7,

        /// <summary>
        /// Occurs when a rule or set of rules stops a 
        /// plugin task execution because it detects that a 
        /// higher priortiy plugin is waiting, and asks the  
        /// plugin itself to stop executing.
        /// </summary>
        BlockingHigherPriorityMessageExists = 1 << 8,

        Success = Passed,
        Pass = Passed,
        Fail = Failed,
        Incomplete = 1 << 9,
        Complete = 1 << 10,
        Changed = 1 << 11,
        Inconclusive = 1 << 12,
        CriticalFailure = 1 << 13,
        RecoverableFailure = 1 << 14,
        PluginDidntRun = 1 << 15
    }
}
