namespace Torritix.D3.WinSvc
{
    using System;
    using System.Runtime.InteropServices;

    #region Protected Types

    /// <summary>A process message.</summary>
    /// <param name="Message">The message.</param>
    public delegate void ProcessMessage(Core.Hsa.HsaCommunicationMessage Message);

    /// <summary>Values that represent ServiceConfig2InfoLevel.</summary>
    [Flags]
    public enum ServiceConfig2InfoLevel : uint
    {
        /// <summary>An enum constant representing the service configuration description option.</summary>
        SERVICE_CONFIG_DESCRIPTION = 0x00000001,

        /// <summary>An enum constant representing the service configuration failure actions option.</summary>
        SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002,

        /// <summary>An enum constant representing the service configuration delayed automatic start information option.</summary>
        SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 0x00000003,

        /// <summary>An enum constant representing the service configuration failure actions flag option.</summary>
        SERVICE_CONFIG_FAILURE_ACTIONS_FLAG = 0x00000004,

        /// <summary>An enum constant representing the service configuration service side identifier option.</summary>
        SERVICE_CONFIG_SERVICE_SID_INFO = 0x00000005,

        /// <summary>An enum constant representing the service configuration required privileges option.</summary>
        SERVICE_CONFIG_REQUIRED_PRIVILEGES_INFO = 0x00000006,

        /// <summary>An enum constant representing the service configuration pre-shutdown option.</summary>
        SERVICE_CONFIG_PRESHUTDOWN_INFO = 0x00000007,

        /// <summary>An enum constant representing the trigger service configuration information option.</summary>
        SERVICE_CONFIG_TRIGGER_INFO = 0x00000008,

        /// <summary>An enum constant representing the service configuration preferred node option.</summary>
        SERVICE_CONFIG_PREFERRED_NODE = 0x00000009,
    }

    /// <summary>Values that represent ServiceTriggerAction.</summary>
    public enum ServiceTriggerAction : uint
    {
        /// <summary>
        ///     Defines a service start action.
        /// </summary>
        SERVICE_TRIGGER_ACTION_SERVICE_START = 1,

        /// <summary>
        ///     Defines a service stop action.
        /// </summary>
        SERVICE_TRIGGER_ACTION_SERVICE_STOP
    }

    /// <summary>Values that represent ServiceTriggerDataType.</summary>
    public enum ServiceTriggerDataType : uint
    {
        /// <summary>
        ///     Specifies that the data type of the data item is binary data.
        /// </summary>
        SERVICE_TRIGGER_DATA_TYPE_BINARY = 1,

        /// <summary>
        ///     Specifies that the data type of the data item is a string. Strings must be NULL-terminated and must be
        ///     specified in ASCII format.
        /// </summary>
        SERVICE_TRIGGER_DATA_TYPE_STRING
    }

    /// <summary>Values that represent ServiceTriggerType.</summary>
    public enum ServiceTriggerType : uint
    {
        /// <summary>
        ///     Specifies a device interface arrival event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_DEVICE_INTERFACE_ARRIVAL = 1,

        /// <summary>
        ///     Specifies an IP address availability event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_IP_ADDRESS_AVAILABILITY,

        /// <summary>
        ///     Specifies a domain-joined event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_DOMAIN_JOIN,

        /// <summary>
        ///     Specifies a firewall port event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_FIREWALL_PORT_EVENT,

        /// <summary>
        ///     Specifies a group policy change event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_GROUP_POLICY,

        /// <summary>
        ///     Specifies a network endpoint event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_NETWORK_ENDPOINT,

        /// <summary>
        ///     Specifies a custom event.
        /// </summary>
        SERVICE_TRIGGER_TYPE_CUSTOM = 20
    }

    /// <summary>A trigger information.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVICE_TRIGGER_INFO
    {
        /// <summary>Number of triggers.</summary>
        public uint cTriggers;

        /// <summary>The triggers.</summary>
        public IntPtr pTriggers;

        /// <summary>The reserved.</summary>
        public IntPtr pReserved;
    }

    /// <summary>Specifies the conditions that cause a service to start or stop.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_TRIGGER
    {
        /// <summary>
        ///     Specifies a device interface arrival, IP address availability, domain join, firewall port, group policy, or
        ///     network endpoint event. For custom events, specify a GUID that passes to helper methods to create the event data.
        /// </summary>
        public ServiceTriggerType dwTriggerType;

        /// <summary>
        ///     Specifies the action to be taken when the event occurs, either starting or stopping the service.
        /// </summary>
        public ServiceTriggerAction dwAction;

        /// <summary>
        ///     If the event does not have a subtype, this value is NULL; otherwise, points to one of the following
        ///     GUIDs that define the trigger subtype:
        ///     For NETWORK_ENDPOINT triggers, specify one or more of the following GUIDs:
        ///     NAMED_PIPE_EVENT_GUID (NamedPipeEvent)
        ///     RPC_INTERFACE_EVENT_GUID (RpcInterfaceEvent)
        ///     PORT_EVENT_GUID (PortEvent)
        ///     For custom triggers, this must be the custom GUID.
        /// </summary>
        public IntPtr pTriggerSubtype;

        /// <summary>
        ///     The number of data items. If this member is zero, pDataItems must be NULL.
        /// </summary>
        public UInt32 cDataItems;

        /// <summary>
        ///     An array of data items. This member is ignored for device interface arrival triggers.
        /// </summary>
        public IntPtr pDataItems;
    }

    /// <summary>Trigger specific data item.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_TRIGGER_SPECIFIC_DATA_ITEM
    {
        /// <summary>
        ///     Type of the data.
        /// </summary>
        public ServiceTriggerDataType dwDataType;

        /// <summary>
        ///     The size of the data in bytes.
        /// </summary>
        public uint cbData;

        /// <summary>
        ///     The pointer to data.
        /// </summary>
        public IntPtr pData;
    }

    #endregion
}
