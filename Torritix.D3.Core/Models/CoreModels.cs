using System;

namespace Torritix.D3.Core.Models
{
    /// <summary>
    /// Property names that are common to all messages exchanged with the HSA.
    /// </summary>
    public static class MessagePropertyConstants
    {
        /// <summary>
        /// Command parameter prefixes, each ending in an underscore; the plugin identifier
        /// presumably follows the prefix.
        /// </summary>
        public const string DisablePluginCommandParameter = "DISABLEPLUGIN_";
        public const string EnablePluginCommandParameter = "ENABLEPLUGIN_";

        /// <summary>
        /// Only used for New OOBE Flow.
        /// </summary>
        public const string NotificationPropertyTitle = "NotificationTitle";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string NotificationPropertyBody1 = "NotificationBody1";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string NotificationPropertyBody2 = "NotificationBody2";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string NotificationManifestItemIcon = "NotificationImageUrl";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string DigitalDeliveryPluginName = @"Neon.Plugins.DigitalDeliveryPlugin.DigitalDeliveryPlugin";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string DigitalDeliveryDownloadTaskName = @"Neon.Plugins.DigitalDeliveryPlugin.DigitalDeliveryDownloadTask";

        /// <summary>
        /// Only used for New OOBE Flow
        /// </summary>
        public const string DigitalDeliveryInstallerTaskName = @"Neon.Plugins.DigitalDeliveryPlugin.DigitalDeliveryInstallerTask";

        /// <summary>
        /// Settings and Eula title keys share the value Title, so they are told apart only by the
        /// message they appear in.
        /// </summary>
        public const string SettingsMessageTitle = @"Title";

        public const string SettingsMessageBackgroundImage = @"BackgroundImage";

        public const string SettingsMessageVersion = @"Version";

        public const string SettingsMessagePlugins = @"Plugins";

        public const string EulaMessageTitle = @"Title";

        public const string EulaMessageDescription = @"Description";

        /// <summary>
        /// Some Eula keys contain spaces, so they must match the message text exactly, spaces
        /// included.
        /// </summary>
        public const string EulaMessageButtonText = "Button Text";

        public const string EulaMessageButtonColor = "Button Color";

        public const string EulaMessageGradientFrom = "Background Gradient From";

        public const string EulaMessageGradientTo = "Background Gradient To";

        public const string EulaMessageButtonCancelText = "Button Cancel Text";

        public const string EulaMessageForegroundColor = "Foreground Color";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryPropertyTitle = "Title";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryPropertyDisplayVersion = "DisplayVersion";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryPropertyRelease = "Release";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// Client Application Delivery Installer Exe
        /// </summary>
        public const string ClientApplicationDeliveryPropertyInstallerExe = "InstallerExe";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryPropertySilentCommandArgs = "CommandArgs";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryPropertyInteractiveCommandArgs = "CommandArgs";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryManifestItemIcon = "Icon";

        /// <summary>
        /// Task ID = 1, Client Application Delivery
        /// </summary>
        public const string ClientApplicationDeliveryManifestItemInstaller = "Installer";

        /// <summary>
        /// Task ID = 1, Client Application Delivery Licensing
        /// </summary>
        public const string ClientApplicationDeliveryManifestItemLicenseKey = "LicenseKey";

    }

    /// <summary>
    /// Message templates defines the set of different ways in which 
    /// the HSA communicates with a Plugin.
    /// </summary>
    [Serializable]
    public enum MessageTemplate
    {
        /// <summary>
        /// Marks a template that is not recognised. Numbers are not contiguous and form groups: 1
        /// to 11 are updates and plugin control, 50 is application delivery, 100 to 104 are offer
        /// screens and 300 to 301 are parent and child multi-offer. The values are serialized, so
        /// existing numbers must not be renumbered.
        /// </summary>
        Unknown = -1,

        NonDefined = Unknown,

        AlwaysActive = 0,

        UpdateNeon = 1,

        InstallOrUpdatePlugin = 2,

        UpdatePluginTaskExecutionInterval = 10,

        UpdatePluginTaskJobScheduler = UpdatePluginTaskExecutionInterval,

        UpdatePluginInformation = 11,

        Plugin = UpdatePluginInformation,

        ClientApplicationDelivery = 50,

        WinSvcAgent = 51,

        Guidance = 60,

        Guided = Guidance,

        ZeroState = 100,

        SingleOffer = 101,

        SingleOfferNoImage = 102,

        SingleOfferSideImage = 103,

        Eula = 104,

        ParentMultipleOffer = 300,

        ChildMultipleOffer = 301
    }
}
