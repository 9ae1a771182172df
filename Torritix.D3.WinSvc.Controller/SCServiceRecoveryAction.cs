using System;

namespace Torritix.D3.WinSvc.Controller
{
    /// <summary>
    /// Service Access Rights
    /// </summary>
    [Flags]
    internal enum ServiceAccessRights
    {
        /// <summary>
        /// Single-bit flags that may be combined with bitwise OR when opening a service.
        /// </summary>
        SERVICE_QUERY_CONFIG = 0x00000001,
        SERVICE_CHANGE_CONFIG = 0x00000002,
        SERVICE_QUERY_STATUS = 0x00000004,
        SERVICE_ENUMERATE_DEPENDENTS = 0x00000008,
        SERVICE_START = 0x00000010,
        SERVICE_STOP = 0x00000020,
        SERVICE_PAUSE_CONTINUE = 0x00000040,
        SERVICE_INTERROGATE = 0x00000080,
        SERVICE_USER_DEFINED_CONTROL = 0x00000100,
        /// <summary>
        /// Includes every specific right above (0x1FF) plus the standard rights bits 0xF0000.
        /// </summary>
        SERVICE_ALL_ACCESS = 0x000F01FF,
    }

    /// <summary>
    /// Service Control Access Rights
    /// </summary>
    [Flags]
    internal enum ServiceControlAccessRights
    {
        /// <summary>
        /// Flags combined with bitwise OR when opening the service control manager.
        /// </summary>
        SC_MANAGER_CONNECT = 0x00000001,
        SC_MANAGER_CREATE_SERVICE = 0x00000002,
        SC_MANAGER_ENUMERATE_SERVICE = 0x00000004,
        SC_MANAGER_LOCK = 0x00000008,
        SC_MANAGER_QUERY_LOCK_STATUS = 0x00000010,
        SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00000020,
        /// <summary>
        /// The six specific rights above (0x3F) plus the standard rights bits 0xF0000.
        /// </summary>
        SC_MANAGER_ALL_ACCESS = 0x000F003F
    }

    /// <summary>
    /// Service Info Levels: the configuration information that can be set is the description of the service, and the actions the service control manager should take on service failure.
    /// </summary>
    internal enum ServiceConfig2InfoLevel
    {
        /// <summary>
        /// Info level values passed to the service configuration call; 2 pairs with a
        /// SERVICE_FAILURE_ACTIONS buffer.
        /// </summary>
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2
    }
}
