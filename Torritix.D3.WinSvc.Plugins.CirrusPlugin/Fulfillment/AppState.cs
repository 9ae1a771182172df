/*
 * Declares three state enums: AppState for overall progress, EntitlementUiState for a single
 * entitlement's download and install stage, and VisibilityState, whose default is NotChecked. Only
 * AppState carries [Serializable].
 */
using System;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment
{
    [Serializable]
    public enum AppState
    {
        Initializing,
        NoEntitlements,
        InProgress,
        AllWorkComplete,
        AllWorkCompleteRebootRequired,
        AllWorkCompleteWithError
    }

    public enum EntitlementUiState
    {
        Unknown,
        Disabled,
        Queued,
        Paused,
        Transferring,
        Downloaded,
        DownloadFailed,
        TemporaryError,
        Installing,
        Installed,
        InstallationFailed
    }

    public enum VisibilityState
    {
        NotChecked,
        Visible,
        Invisible
    }

}
