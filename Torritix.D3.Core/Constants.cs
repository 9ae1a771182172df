using Torritix.D3.Core.DcfSecurityLib.Cert.Types;
using Torritix.D3.Core.Helpers;
using System;
using System.IO;

namespace Torritix.D3.Core
{
    /// <summary>
    ///     Various constants used in the Torritix AOD Framework
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Rule context repository key
        /// </summary>
        public static readonly string RuleContextRepositoryKey = "Repository";

        /// <summary>
        /// Rule context logger key
        /// </summary>
        public static readonly string RuleContextLoggerKey = "Logger";

        /// <summary>
        /// The RSA key (XML) that SecurityHelper decrypts with: supplied by the installation's
        /// appSettings, never held in the code.
        /// </summary>
        public static string XMLStringKey => System.Configuration.ConfigurationManager.AppSettings["XMLStringKey"];

        
        /// <summary>
        /// Various system-wide constants used throughout the AOD framework
        /// </summary>
        public static class LocalSettings
        {

            /// <summary>
            /// Windows service name
            /// </summary>
            public static string WindowsServiceName => CyberelHelper.IsCyberel() ? "Cyberel Digital Delivery Services" : "Torritix Digital Delivery Services";

            /// <summary>
            /// FIELD: AOD Manufacturer
            /// </summary>
            public const string ManufacturerName = "Torritix";

            /// <summary>
            /// FIELD: AOD Release string
            /// </summary>
            public const string ReleaseString = "RELEASE";

            /// <summary>
            /// FIELD: AOD Debug string
            /// </summary>
            public const string DebugString = "DEBUG";

            #region Log Metadata Keys

            /// <summary>
            /// FIELD: ProcessingDeviceInfo key name
            /// </summary>
            public static readonly string ProcessingDeviceInfo = "ProcessingDeviceInfo";

            /// <summary>
            /// FIELD: Service tag key name
            /// </summary>
            public static readonly string ServiceTag = "ServiceTag";

            /// <summary>
            /// FIELD: Platform name key name
            /// </summary>
            public static readonly string PlatformName = "PlatformName";

            /// <summary>
            /// FIELD: Platform Model name key name
            /// </summary>
            public static readonly string PlatformId = "PlatformId";

            /// <summary>
            /// FIELD: Display size key name
            /// </summary>
            public static readonly string DisplaySize = "DisplaySize";

            /// <summary>
            /// FIELD: DPI key name
            /// </summary>
            public static readonly string DPI = "DPI";

            /// <summary>
            /// FIELD: Language Culture key name
            /// </summary>
            public static readonly string LanguageCultureName = "LanguageCultureName";

            /// <summary>
            /// FIELD: Display resolution key name
            /// </summary>
            public static readonly string OCD = "OCD";

            /// <summary>
            /// FIELD: Numeric OS Version key name
            /// </summary>
            public static readonly string OsVersion = "OsVersion";

            /// <summary>
            /// FIELD: Numeric OS Type key name
            /// </summary>
            public static readonly string OsTypeId = "OsTypeId";

            /// <summary>
            /// FIELD: Numeric OS SKU key name
            /// </summary>
            public static readonly string OsSku = "OsSKU";

            /// <summary>
            /// FIELD: Numeric BIOS type key name
            /// </summary>
            public static readonly string BIOSId = "BIOSId";

            /// <summary>
            /// FIELD: Browser name key
            /// </summary>
            public static readonly string BrowserName = "BrowserName";

            /// <summary>
            /// FIELD: Browser version key
            /// </summary>
            public static readonly string BrowserVersion = "BrowserVersion";

            /// <summary>
            /// FIELD: Free space on hard drive in gigabytes key
            /// </summary>
            public static readonly string GigsFreeSpace = "GigsFreeSpace";

            /// <summary>
            /// FIELD: Physical memory key
            /// </summary>
            public static readonly string Memory = "Memory";

            /// <summary>
            /// FIELD: BIOS revision key
            /// </summary>
            public static readonly string BiosRevision = "BiosRevision";

            /// <summary>
            /// FIELD: CPU name key
            /// </summary>
            public static readonly string CpuName = "CpuName";

            /// <summary>
            /// FIELD: Site geo Id key
            /// </summary>
            public static readonly string GeoId = "GeoId";

            /// <summary>
            /// Dot Net Version (BuildNo.MajorRevision.MinorRevision)
            /// </summary>
            public static readonly string DotNetVersion = "DotNetVersion";
            #endregion Log Metadata Keys

            #region State keys

            /// <summary>
            /// FIELD: Is this a test device? UwpMachineInfoHelper key name
            /// </summary>
            public static readonly string IsTestDevice = "IsTestDevice";

            /// <summary>
            /// Is the back end service installed?
            /// </summary>
            public static readonly string IsServiceInstalled = "IsServiceInstalled";

            /// <summary>
            /// FIELD: Initialization error
            /// </summary>
            public static readonly string InitializationError = "InitializationError";

            /// <summary>
            /// FIELD: SelfUpdate error
            /// </summary>
            public static readonly string SelfUpdateError = "SelfUpdateError";

            /// <summary>
            /// FIELD: Metadata error
            /// </summary>
            public static readonly string MetaDataError = "MetaDataError";

            /// <summary>
            /// FIELD: Impersonation error
            /// </summary>
            public static readonly string ImpersonationError = "ImpersonationError";

            /// <summary>
            /// FIELD: Proxy error
            /// </summary>
            public static readonly string ProxyError = "ProxyError";

            /// <summary>
            /// FIELD: DownloadManager error
            /// </summary>
            public static readonly string DownloadManagerError = "DownloadManagerError";

            /// <summary>
            /// FIELD: InstallManager error
            /// </summary>
            public static readonly string InstallManagerError = "InstallManagerError";

            /// <summary>
            /// Install Plugin Task error key
            /// </summary>
            public static readonly string InstallPluginTaskError = "InstallPluginTaskError";

            /// <summary>
            /// FIELD: MessageSync error
            /// </summary>
            public static readonly string SyncExecuteError = "SyncExecuteError";

            /// <summary>
            /// FIELD: MessageSyncRequest error
            /// </summary>
            public static readonly string MessageSyncRequestError = "MessageSyncRequestError";

            /// <summary>
            /// FIELD: DeviceInfoHelper error
            /// </summary>
            public static readonly string DeviceInfoHelperError = "DeviceInfoHelperError";

            /// <summary>
            /// FIELD: Cirrus plugin error
            /// </summary>
            public static readonly string CirrusPluginError = "CirrusPluginError";

            /// <summary>
            /// FIELD: SA plugin error
            /// </summary>
            public static readonly string SAPluginError = "SAPluginError";

            /// <summary>
            /// SA Plugin Info key
            /// </summary>
            public static readonly string SAPluginInfo = "SAPluginInfo";

            /// <summary>
            /// FIELD: DigitalDownload extension error
            /// </summary>
            public static readonly string DigitalDownloadExtensionError = "DigitalDownloadExtensionError";

            /// <summary>
            /// FIELD: EntitlementDTOUtils error
            /// </summary>
            public static readonly string EntitlementDTOUtilsError = "EntitlementDTOUtilsError";

            /// <summary>
            /// FIELD: Repository error
            /// </summary>
            public static readonly string DBError = "DBError";

            /// <summary>
            /// FIELD: Metadata plugin error
            /// </summary>
            public static readonly string MetadataPluginError = "MetadataPluginError";

            /// <summary>
            /// FIELD: Download plugin error
            /// </summary>
            public static readonly string DownloadPluginError = "DownloadPluginError";

            /// <summary>
            /// FIELD: Sync plugin error
            /// </summary>
            public static readonly string MessageSyncPluginError = "MessageSyncPluginError";

            /// <summary>
            /// FIELD: Install/Update plugin error
            /// </summary>
            public static readonly string InstallUpdatePluginError = "InstallUpdatePluginError";

            /// <summary>
            /// FIELD: UI error
            /// </summary>
            public static readonly string UIError = "UIError";

            /// <summary>
            /// FIELD: PluginUpdate error
            /// </summary>
            public static readonly string PluginUpdateError = "PluginUpdateError";

            /// <summary>
            /// FIELD: JobScheduler error
            /// </summary>
            public static readonly string JobSchedulerError = "JobSchedulerError";

            /// <summary>
            /// FIELD: Platinum error
            /// </summary>
            public static readonly string PlatinumError = "PlatinumError";

            /// <summary>
            /// Server Validation error
            /// </summary>
            public static readonly string ServerValidationError = "ServerValidationError";
            #endregion State keys

            /// <summary>
            /// FIELD: Msg Sync internal log destination
            /// </summary>
            public static readonly string MessageSync = "messagesync";

            /// <summary>
            /// FIELD: Err Msg log destination
            /// </summary>
            public static readonly string Errormsg = "errormsg";

            /// <summary>
            /// App Name
            /// </summary>
            public static string AppName = "Torritix D3 Service";
        }

        
        /// <summary>
        /// App file system settings
        /// </summary>
        public static class File
        {
            /// <summary>
            /// FIELD: MSIExec full file name/path
            /// </summary>
            public const string MsiexecFullPath = @"C:\Windows\System32\msiexec.exe";

            /// <summary>
            /// FIELD: ApplicationBasePath - Base path for service binaries
            /// </summary>
            public static readonly string ApplicationBasePath = AppDomain.CurrentDomain.BaseDirectory;

            /// <summary>
            /// FIELD: ProgramFilesResourcesPath - Base path for Resouces files
            /// </summary>
            public static readonly string ProgramFilesResourcesPath = Path.Combine(ApplicationBasePath, "Resources\\");

            /// <summary>
            /// FIELD: ProgramDataPath - Base path for all binaries and resources
            /// </summary>
            public static readonly string ProgramDataPath =Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            
            /// <summary>
            /// Manufacturer file path
            /// </summary>
            public static string ManufacturerName => CyberelHelper.IsCyberel() ? "Cyberel" : LocalSettings.ManufacturerName;

            /// <summary>
            /// Manufacturer file path
            /// </summary>
            public static string AppName => CyberelHelper.IsCyberel() ? "Cyberel Digital Delivery" : "Torritix Digital Delivery";

            /// <summary>
            /// FIELD: TorritixPath - Sub folder inside base path for resources and binaries
            /// </summary>
            public static readonly string TorritixPath = Path.Combine(ProgramDataPath, "Torritix\\");

            /// <summary>
            /// FIELD: D3Path - Sub folder inside base path for resources and binaries
            /// </summary>
            public static readonly string D3Path = Path.Combine(TorritixPath, "D3\\");

            /// <summary>
            /// FIELD: ProgramDataResourcesPath - Resources path inside program data directory
            /// </summary>
            public static readonly string ProgramDataResourcesPath = Path.Combine(D3Path, "Resources\\");

            /// <summary>
            /// FIELD: DownloadsPath - Downloads path for Catalog, Metadata and Firmware
            /// </summary>
            public static readonly string DownloadsPath = Path.Combine(ProgramDataResourcesPath, "Downloads\\");

            /// <summary>
            /// FIELD: DownloadsPath - Download path for SelfUpdate files
            /// </summary>
            public static readonly string SelfUpdatePath = Path.Combine(DownloadsPath, "SelfUpdate\\");

            /// <summary>
            /// FIELD: CachePath - Path for plugins shadow copy
            /// </summary>
            public static readonly string CachePath = Path.Combine(ApplicationBasePath, "Resources\\ShadowCopyCache\\");

            /// <summary>
            /// FIELD: PluginsPath - Path where plugin dlls are located
            /// </summary>
            public static readonly string PluginsPath = Path.Combine(ProgramFilesResourcesPath, "Plugins\\");

            /// <summary>
            /// FIELD: CorePluginsPath - All Core plugins should be in this folder
            /// </summary>
            public static readonly string CorePluginsPath = Path.Combine(ApplicationBasePath, "CorePlugins");

            /// <summary>
            /// FIELD: PluginsTempSourcePath - Plugins folder - Subdirectory under ApplicationBasePath
            /// </summary>
            public static readonly string PluginsTempSourcePath = Path.Combine(ApplicationBasePath, "PluginsTempSource");

            /// <summary>
            /// FIELD: PluginsRollbackFolder - backup folder of plugins
            /// </summary>
            public static readonly string PluginsRollbackFolder = Path.Combine(ApplicationBasePath, "PluginsRollbackFolder");

            /// <summary>
            /// FIELD: PluginsShadowCopySource - folder before the shadow copy operation for plugins
            /// </summary>
            public static readonly string PluginsShadowCopySource = Path.Combine(ApplicationBasePath, "PluginsShadowCopySource");

            /// <summary>
            /// FIELD: LogPath - Log files path
            /// </summary>
            public static readonly string LogPath = Path.Combine(ProgramDataResourcesPath, "Logs\\");

            /// <summary>
            /// FIELD: PluginsNameSpace - Namespace of plugin providers for reflection scanning
            /// </summary>
            public static readonly string PluginProvidersNameSpace = "Torritix.D3.WinSvc.PluginProviders";

            /// <summary>
            /// FIELD: PluginsNameSpace - Namespace of plugins assemblies for reflection scanning
            /// </summary>
            public static readonly string PluginNameSpace = "Torritix.D3.WinSvc.Plugin";

            /// <summary>
            /// FIELD: PluginConfigFile path
            /// </summary>
            public static readonly string PluginConfigFilePath = Path.Combine(ApplicationBasePath, "PluginsConfig.xml");

            /// <summary>
            /// FIELD: SqlitePath
            /// </summary>
            public static readonly string SqlitePath = Path.Combine(ProgramDataResourcesPath, "SQLite\\");

            /// <summary>
            /// FIELD: SqliteFileType
            /// </summary>
            public static readonly string SqliteFileType = ".sqlite";

            /// <summary>
            /// FIELD: DefaultClientDatabaseName
            /// </summary>
            public static readonly string DefaultClientDatabaseName = "D3V2";

            /// <summary>
            /// FIELD: ManualInstallBatchFile has install msi commands for manual installs
            /// </summary>
            public static readonly string ManualInstallBatchFileName = "install.cmd";

            /// <summary>
            /// FIELD: Toast feature APP_ID
            /// </summary>
            public static readonly string ToastAPP_ID = "Torritix.D3.WinSvc.UILauncher";

            /// <summary>
            /// FIELD: ToastStartMenu
            /// </summary>
            public static readonly string ToastStartMenu = @"\Microsoft\Windows\Start Menu\Programs\Torritix Digital Delivery.lnk";

            /// <summary>
            /// FIELD: ToastStartMenu
            /// </summary>
            public static readonly string ToastStartMenuAW = @"\Microsoft\Windows\Start Menu\Programs\Cyberel Digital Delivery.lnk";

            /// <summary>
            /// Default cirrus icon. Used when icon path path is invalid in downloads entitlement UI response
            /// </summary>
            public static readonly string DefaultCirrusIcon = Path.Combine(ApplicationBasePath, "default.png");

            /// <summary>
            /// FIELD: SqliteConnectionString
            /// </summary>
            public static readonly string SqliteConnectionString = "Data Source=" + ProgramDataPath + @"\Torritix\D3\Resources\SQLite\D3V2.sqlite;BinaryGuid=False;nolock=true;" ;
        }

        /// <summary>
        /// Cloud Communication (CCG) Settings
        /// </summary>
        public static class MessageSync
        {

            /// <summary>
            /// FIELD: The last successful sync date only key. This key contains the max arrived on datetime {yyyy-MM-dd HH:mm:ss.fffffffZ} of the logs(errors and plugins) from the winsvc that is successfully delivered to the Portal
            /// </summary>
            public const string LastSuccessfulSyncDateTimeKey = "LastSuccessfulSentDateTime";

            /// <summary>
            /// FIELD: The last successful sync date time format key. This is the date time format in which the LastSuccessfulSentDateTime key information will be used for CCG request. It is microsecond precised
            /// </summary>
            public const string LastSuccessfulSyncDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffffZ";

            /// <summary>
            /// FIELD: Plugin Description attribute key
            /// </summary>
            public const string PluginDescriptionAttributeKey = "PluginDescription";

            /// <summary>
            /// FIELD: The last successful sync error id key. This key contains the last successfully delivered error id to the CCG
            /// </summary>
            public const string LastSuccessfulSyncErrorIdKey = "LastSuccessfulSentErrorId";
            
            /// <summary>
            /// FIELD: Maximum error id in the current CCG request key. This key contains the maximum error id that was included in the current CCG request along with errors with ids lesser than it
            /// </summary>
            public const string MaxErrorIdInRequestKey = "MaxErrorIdInRequest";

            #region Constants

            /// <summary>
            /// FIELD: MaximumMessageCountPerRequest
            /// </summary>
            public const int MaximumMessageCountPerRequest = 50;

            /// <summary>
            /// FIELD: MaxPluginsTillReqSize
            /// </summary>
            public const int MaxPluginsCountPerRequest = 50;

            /// <summary>
            /// FIELD: MaxMetadataCountPerRequest per CCG request
            /// </summary>
            public const int MaxMetadataCountPerRequest = 12;

            /// <summary>
            /// FIELD: MaxErrorSize per CCG request
            /// </summary>
            public const int MaxErrorSize = 51200;
           
            /// <summary>
            /// FIELD: MaximumMessageSizePerRequest
            /// </summary>

            public const int MaxErrorsSizePerRequest = 102400;

            #endregion

            #region Default Parameters
            /// <summary>
            /// Proxy Header section in the Config XML
            /// </summary>
            public static readonly string ProxyDefaultRequestHeaderKey = "ProxyDefaultRequestHeader";
            #endregion Default Parameters

            #region Config XML Attributes
            /// <summary>
            /// FIELD: webSvcPath from PortalConfig.xml
            /// </summary>
            public static readonly string WebSvcPath = "webSvcPath";
         
            /// <summary>
            /// FIELD: ApiKey from PortalConfig.xml
            /// </summary>
            public static readonly string ApiKey = "ApiKey";

            /// <summary>
            /// FIELD: WebSvcEndPoint from PortalConfig.xml
            /// </summary>
            public static readonly string WebSvcEndPoint = "WebSvcEndPoint";

            /// <summary>
            /// FIELD: SecretKey from CCGConfig.xml
            /// </summary>
            public static readonly string SecretKey = "SecretKey";
            #endregion Config XML Attributes

            #region D3 Update Plugin Configuration

            /// <summary>
            /// FIELD: D3 Application Name
            /// </summary>
            public static readonly string UpdateD3ApplicationVersionAttributeKey = "ApplicationVersion";

            /// <summary>
            /// FIELD: D3 Application URL
            /// </summary>
            public static readonly string UpdateD3UrlAttributeKey = "D3UpdateFile";

            /// <summary>
            /// FIELD: D3 Application version
            /// </summary>
            public static readonly string UpdateD3ApplicationNameAttributeKey = "ApplicationName";

            #endregion D3 Update Plugin Configuration

            #region Config Plugin Attributes

            /// <summary>
            /// FIELD: PluginName Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginNameAttributeKey = "PluginName";


            /// <summary>
            /// FIELD: PluginVersion Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginVersionAttributeKey = "PluginVersion";


            /// <summary>
            /// FIELD: Enable Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginEnableAttributeKey = "Enable";

            /// <summary>
            /// FIELD: Enable Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginCanBeDisabledAttributeKey = "CanBeDisabled";

            /// <summary>
            /// Plugin config attribute key naming the install-or-update plugin entry. Its string
            /// value is what the config reader matches, so renaming the constant is harmless but
            /// changing the value breaks lookups in existing config files.
            /// </summary>
            public static readonly string D3InstallOrUpdatePluginAttributeKey = "D3InstallOrUpdatePlugin";

            /// <summary>
            /// FIELD: Plugin Name Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginDisplayNameAttributeKey = "PluginDisplayName";

            /// <summary>
            /// FIELD: Plugin Description Attribute in PluginConfig.xml
            /// </summary>
            public static readonly string PluginDescAttributeKey = "PluginDesc";

            #endregion Config Plugin Attributes
        }

        /// <summary>
        /// Get Client Response Settings
        /// </summary>

        public static class GetClientResponse
        {
            /// <summary>
            /// FIELD: webSvcPath from GetClientResponse.xml
            /// </summary>
            public static readonly string GetClientResponsepath = "GetclientResponsepath";
        }

        /// <summary>
        /// Garbage collection Settings
        /// </summary>
        public static class GarbageCollection
        {
            /// <summary>
            /// FIELD: ErrOccurrenceMinCount - Minimum count of error occurrence for truncation
            /// </summary>
            public static readonly int MinErrorCountForTruncation = 100;

            /// <summary>
            /// FIELD: ErrOccurrenceMinCount - Minimum count of plugin log occurrence for truncation
            /// </summary>
            public static readonly int MinPluginLogCountForTruncation = 100;
        }

        /// <summary>
        /// Timing settings handed to background transfer jobs. Both values are unsigned seconds, so
        /// a negative value cannot be expressed and zero is the lowest setting.
        /// </summary>
        public static class BITS
        {
            /// <summary>
            /// Seconds a transfer may go without progress before it is treated as failed, here two
            /// minutes.
            /// </summary>
            public static readonly uint NoProgressTimeoutInSeconds = 120;

            /// <summary>
            /// Seconds to wait before retrying a failed transfer. A value above
            /// NoProgressTimeoutInSeconds would make each retry wait longer than the stall limit
            /// itself.
            /// </summary>
            public static readonly uint MinimumRetryDelayInSeconds = 10;
        }

        /// <summary>
        /// FIELD: Various registry settings
        /// </summary>
        public static class RegistrySettings
        {
            /// <summary>
            /// FIELD: User agreed to start downloading
            /// </summary>
            public static readonly string UserAgreedToStartDownloading = "0";

            /// <summary>
            /// FIELD: Whether or not a one time ping was logged
            /// </summary>
            public static readonly string LoggedOneTimePing = "LoggedOneTimePing";

            /// <summary>
            /// FIELD: Log service version 
            /// </summary>
            public static readonly string LogServiceVersion = "LogServiceVersion";

            /// <summary>
            /// FIELD: Log application version 
            /// </summary>
            public static readonly string LogApplicationVersion = "LogApplicationVersion";

            /// <summary>
            /// FIELD: Log telemetry plugin version 
            /// </summary>
            public static readonly string LogTelemetryPluginVersion = "LogTelemetryPluginVersion";

            /// <summary>
            /// FIELD: Log verbosity 
            /// </summary>
            public static readonly string LogVerbosity = "LogVerbosity";

            /// <summary>
            /// FIELD: Force entitlement check
            /// </summary>
            public static readonly string ForceEntitlementCheck = "ForceEntitlementCheck";

            /// <summary>
            /// FIELD: Force swa entitlement check
            /// </summary>
            public static readonly string SWAForceEntitlementCheck = "SWAForceEntitlementCheck";

            /// <summary>
            /// FIELD: Is swa guidance check performed
            /// </summary>
            public static readonly string SWAGuidanceCheckComplete = "SWAGuidanceCheckComplete";

            /// <summary>
            /// FIELD: Is entitlement check after metadata completed
            /// </summary>
            public static readonly string EntitlementCheckComplete = "EntitlementCheckComplete";

            /// <summary>
            /// FIELD: Database upgrade flag
            /// </summary>
            public static readonly string DatabaseUpgrade = "DatabaseUpgrade";

            /// <summary>
            /// FIELD: Does D3 have entitlements
            /// </summary>
            public static readonly string D3HasEntitlements = "HasEntitlements";

            /// <summary>
            /// FIELD: Does D3 have entitlements to show
            /// </summary>
            public static readonly string D3HasEntitlementsToShow = "HasEntitlementsToShow";

            /// <summary>
            /// FIELD: Debug tracing flag
            /// </summary>
            public static readonly string DisableCertValidation = "Debug_DisableCertValidation";

            /// <summary>
            /// FIELD: SWA Debug override flag to show OOBE
            /// </summary>
            public static readonly string DebugSwaOverrideOobeComplete = "Debug_SwaOverrideOOBEComplete";

            /// <summary>
            /// FIELD: Telemetry plugin - to log info regarding user's activity tracking results
            /// </summary>
            public static readonly string TelemetryPluginName = "Torritix.D3.WinSvc.Plugins.TelemetryPlugin";
        }

        /// <summary>
        /// FIELD: Metadata keys
        /// </summary>
        public static class Metadata
        {
            /// <summary>
            /// FIELD: Service tag length
            /// </summary>
            public const int ServiceTagLength = 7;

            /// <summary>
            /// FIELD: ServiceTag
            /// </summary>
            public static readonly string MetadataServiceTag = "ServiceTag";

            /// <summary>
            /// FIELD: MotherboardId
            /// </summary>
            public static readonly string MetadataMotherboardId = "MotherboardId";

            /// <summary>
            /// FIELD: PlatformName
            /// </summary>
            public static readonly string MetadataPlatformName = "PlatformName";

            /// <summary>
            /// FIELD: LineOfBusiness
            /// </summary>
            public static readonly string MetadataLineOfBusiness = "LineOfBusiness";

            /// <summary>
            /// FIELD: OsName - OS Name
            /// </summary>
            public static readonly string MetadataOsName = "OsName";

            /// <summary>
            /// FIELD: LanguageCulture
            /// </summary>
            public static readonly string MetadataLanguageCulture = "LanguageCulture";

            /// <summary>
            /// FIELD: OobeDate - OOBE date in miliseconds
            /// </summary>
            public static readonly string MetadataOobeDate = "OobeDate";

            /// <summary>
            /// FIELD: DisplayResolution - Display resolution
            /// </summary>
            public static readonly string MetadataDisplayResolution = "DisplayResolution";

            /// <summary>
            /// FIELD: GeoId - GeoID as per customer
            /// </summary>
            public static readonly string MetadataGeoId = "GeoId";

            /// <summary>
            /// FIELD: Uuid 
            /// </summary>
            public static readonly string MetadataUuid = "Uuid";

            /// <summary>
            /// FIELD: Client version
            /// </summary>
            public static readonly string MetadataClientVersion = "ClientVersion";
            /// <summary>
            /// FIELD: OS version
            /// </summary>
            public static readonly string MetadataOsVersion = "OsVersion";
        }

        /// <summary>
        /// FIELD: WinSvcUpdate keys
        /// </summary>
        public static class WinSvcUpdate
        {
            /// <summary>
            /// FIELD: DelayInMinutes - This is to trigger WinSvc Update with some delay for the WinSvcUpdatePluginTask to have completed metadata job if that was the trigger for this WinSvcUpdate job.
            /// </summary>
            public static readonly double DelayInMinutes = 2;
        }

        /// <summary>
        /// FIELD: Registry keys
        /// </summary>
        public static class Registry
        {
            /// <summary>
            /// Registry subkey path relative to a hive chosen by the caller. Backslashes are
            /// doubled because this is a regular string literal, not a verbatim one.
            /// </summary>
            public static readonly string DispRegistry = "System\\ControlSet001\\Hardware Profiles\\UnitedVideo\\CONTROL\\Video";
        }

        /// <summary>
        /// FIELD: Application UWP App keys
        /// </summary>
        public static class Uwp
        {
            /// <summary>
            /// URI Scheme of the UWP
            /// </summary>
            public const string UIURI = "delld3:";

            /// <summary>
            /// Maximum time UI Launcher will be retrying to start uwp ui  
            /// </summary>
            public const int UILauncherMaxCount = 3;//Keep less than the UILauncherJobIntervalMinutes(release) below so that UIs are not simultaneously relaunching

            /// <summary>
            /// Ui Launcher Command
            /// </summary>
            public const string UILauncherCommand = "Torritix.D3.WinSvc.UILauncher.exe";

            /// <summary>
            /// Process name for execution start check of UI Launcher
            /// </summary>
            public const string UILauncherProcessName = "Torritix.D3.WinSvc.UILauncher";

            /// <summary>
            /// Package name of the app generated from AppX Manifest Parser
            /// </summary>
            public static string UIPACKAGENAME => CyberelHelper.IsCyberel()
                ? "TorritixInc.CyberelDigitalDelivery_htrsf667h5kn2"
                : "TorritixInc.TorritixDigitalDelivery_htrsf667h5kn2";

            /// <summary>
            /// Package id in the Microsoft store for our app
            /// </summary>
            public const string UIPACKAGEID = "STORE_APP_ID_PLACEHOLDER";
        }

        /// <summary>
        /// Various scheduler settings
        /// </summary>
        public static class Scheduler
        {
            /// <summary>
            /// FIELD: The name of the plugin
            /// </summary>
            public const string PluginNameJobKey = "PluginName";

            /// <summary>
            /// FIELD: The Execution task name of the plugin
            /// </summary>
            public const string PluginTaskNameJobKey = "PluginTaskName";

            /// <summary>
            /// FIELD: The Loader passed as dependency to the job/task
            /// </summary>
            public const string LoaderJobKey = "Loader";

            /// <summary>
            /// FIELD: The Repository passed as dependency to the job/task
            /// </summary>
            public const string RepositoryJobKey = "Repository";

            /// <summary>
            /// FIELD: The Logger passed as dependency to the job/task
            /// </summary>
            public const string LoggerJobKey = "Logger";

            /// <summary>
            /// FIELD: The scheduler instance passed as dependency to the job/task
            /// </summary>
            public const string SchedulerJobKey = "Scheduler";

            /// <summary>
            /// FIELD: The plugin task result key passed to job key map
            /// </summary>
            public const string JobResultKey = "JobResult";

            /// <summary>
            /// FIELD: The plugin log key passed to job key map
            /// </summary>
            public const string JobPluginLogKey = "PluginLog";

            /// <summary>
            /// FIELD: Update Msg Sync Job group
            /// </summary>
            public const string UpdateMessageSyncIntervalGroupKey = "UpdateMessageSyncTaskGroup";

            /// <summary>
            /// FIELD: MsgSync interval job key
            /// </summary>
            public const string UpdateMessageSyncIntervalJobKey = "UpdateMessageSyncIntervalJob";

            /// <summary>
            /// FIELD: MsgSync interval job trigger key
            /// </summary>
            public const string UpdateMessageSyncIntervalTriggerKey = "UpdateMessageSyncIntervalTrigger";

            /// <summary>
            /// IELD: Group key to keep track of all jobs scheduled by us 
            /// </summary>
            public const string UpdateJobGroupKey = "ScheduleTasksGroup";

            /// <summary>
            /// Field: Update Scheduler Job Key
            /// </summary>
            public const string UpdateSchedulerJobKey = "UpdateSchedulerJob";

            /// <summary>
            /// FIELD: Update scheduler job trigger key
            /// </summary>
            public const string UpdateSchedulerJobTriggerKey = "UpdateSchedulerTrigger";

            /// <summary>
            /// FIELD: Metadata job key
            /// </summary>
            public const string UpdatePluginInformationJobKey = "UpdatePluginInformationJob";

            /// <summary>
            /// FIELD: Metadata job trigger key
            /// </summary>
            public const string UpdatePluginInformationJobTriggerKey = "UpdatePluginInformationTrigger";

            /// <summary>
            /// FIELD: InstallUpdatePlugin job key
            /// </summary>
            public const string InstallUpdatePluginJobKey = "InstallUpdatePluginJob";

            /// <summary>
            /// FIELD: InstallUpdatePlugin job trigger key
            /// </summary>
            public const string InstallUpdatePluginJobTriggerKey = "InstallUpdatePluginJobTrigger";

            /// <summary>
            /// FIELD: UI Launcher job key
            /// </summary>
            public const string UILauncherJobKey = "UILauncherJob";

            /// <summary>
            /// FIELD: UI Launcher Job Trigger key
            /// </summary>
            public const string UILauncherJobTriggerKey = "UILauncherJobTrigger";

            /// <summary>
            /// FIELD: TaskGroupName
            /// </summary>
            public const string TaskGroupName = "ScheduleTasksGroup";
            
            /// <summary>
            /// Debug scheduler settings. Used for local dev,testing and debugging the service
            /// </summary>
            public class Debug
            {
                /// <summary>
                /// FIELD: Install update plugin job start at for killing arp and repair processes. Also used to determined whether or not a killed process should resume installation (if (d3 install processes are killed within X amount of time))
                /// </summary>
                public const int InstallUpdatePluginJobStartAtMinutes = 3;

                /// <summary>
                /// FIELD: Repeat interval check of task buffer queue for installation in minutes.
                /// </summary>
                public const int InstallUpdatePluginJobIntervalMinutes = 3;

                /// <summary>
                /// FIELD: Minutes job will be started for the first time
                /// </summary>
                public const int UpdateSchedulerJobStartAtMinutes = 2;

                /// <summary>
                /// FIELD: Repeat interval of update scheduler job in minutes
                /// </summary>
                public const int UpdateSchedulerJobIntervalMinutes = 1;

                /// <summary>
                /// FIELD: Minutes job will be started for the first time
                /// </summary>
                public const int UpdatePluginInformationJobStartAtMinutes = 1;

                /// <summary>
                /// FIELD: Repeat interval of update scheduler job in minutes
                /// </summary>
                public const int UpdatePluginInformationJobIntervalMinutes = 1;
            }

            /// <summary>
            /// Release Scheduler Settings
            /// </summary>
            public class Release
            {
                /// <summary>
                /// FIELD: Minutes plugin installation will begin after service startup
                /// </summary>
                public const int InstallUpdatePluginJobStartAtMinutes = 15;

                /// <summary>
                /// FIELD: Repeat interval check of task buffer queue for installation in minutes.
                /// </summary>
                public const int InstallUpdatePluginJobIntervalMinutes = 1440;

                /// <summary>
                /// FIELD: Minutes job will be started for the first time
                /// </summary>
                public const int UpdateSchedulerJobStartAtMinutes = 30;

                /// <summary>
                /// FIELD: Repeat interval of update scheduler job in minutes
                /// </summary>
                public const int UpdateSchedulerJobIntervalMinutes = 1440;

                /// <summary>
                /// FIELD: Minutes job will be started for the first time
                /// </summary>
                public const int UpdatePluginInformationJobStartAtMinutes = 45;

                /// <summary>
                /// FIELD: Repeat interval of update scheduler job in minutes
                /// </summary>
                public const int UpdatePluginInformationJobIntervalMinutes = 1440;


                /// <summary>
                /// FIELD: Delay before scheduling UI Launcher job. [Do not use any low value, this value is also used as a cooling off period when 3 restarts happen within 5 minutes if UI is crashed]
                /// </summary>
                public const int UILauncherJobStartAtMinutes = 60; 
                
                /// <summary>
                /// FIELD: UI Launcher repeated interval in minutes [Do not use any low value, this value is also used as a cooling off period when 3 restarts happen within 5 minutes if UI is crashed]
                /// </summary>
                public const int UILauncherJobIntervalMinutes = 4320;//3 days
            }
        }

        #region Plugin DLL and Task name keys

        /// <summary>
        /// Various plugin settings
        /// </summary>
        public static class Plugins
        {
            /// <summary>
            /// FIELD: Plugin name prefix. Used to derived plugin task name
            /// </summary>
            public const string PluginNamePrefix = "Torritix.D3.WinSvc.Plugins.";

            /// <summary>
            /// FIELD: Plugin name part count
            /// </summary>
            public const int PluginNamePartsCount = 6;

            #region DownloadPlugin

            /// <summary>
            /// Full type name of the download plugin. It starts with PluginNamePrefix and splits on
            /// dots into PluginNamePartsCount (6) parts, which the name derivation depends on; a
            /// name with another part count breaks that rule.
            /// </summary>
            public const string DownloadPluginName = "Torritix.D3.WinSvc.Plugins.DownloadPlugin.DownloadPlugin";

            /// <summary>
            /// Task type name for the download plugin. It shares the same namespace as
            /// DownloadPluginName and differs only in the final type segment.
            /// </summary>
            public const string DownloadPluginTaskName = "Torritix.D3.WinSvc.Plugins.DownloadPlugin.DownloadPluginTask";

            /// <summary>
            /// Task that pauses downloads. The value ends in "PauseDownloadsTask" (plural) while
            /// the constant name is singular, so search by the string value, not by the constant
            /// name.
            /// </summary>
            public const string DownloadPluginPauseDownloadTask = "Torritix.D3.WinSvc.Plugins.DownloadPlugin.DownloadPluginPauseDownloadsTask";

            /// <summary>
            /// Task that resumes downloads. As with pause, the string value is plural while the
            /// constant name is singular.
            /// </summary>
            public const string DownloadPluginResumeDownloadTask = "Torritix.D3.WinSvc.Plugins.DownloadPlugin.DownloadPluginResumeDownloadsTask";

            /// <summary>
            /// Task that cancels downloads, in the same download plugin namespace.
            /// </summary>
            public const string DownloadPluginCancelDownloadsTask = "Torritix.D3.WinSvc.Plugins.DownloadPlugin.DownloadPluginCancelDownloadsTask";

            #endregion DownloadPlugin

            #region MessageSyncPlugin

            /// <summary>
            /// Message sync plugin type name. Six dot-separated parts, matching
            /// PluginNamePartsCount.
            /// </summary>
            public const string MessageSyncPluginName = "Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPlugin";

            /// <summary>
            /// Message sync task type name, in the same namespace as its plugin.
            /// </summary>
            public const string MessageSyncPluginTaskName = "Torritix.D3.WinSvc.Plugins.MessageSyncPlugin.MessageSyncPluginTask";

            #endregion MessageSyncPlugin

            #region InstallPlugin

            /// <summary>
            /// Install plugin type name. Six dot-separated parts.
            /// </summary>
            public const string InstallPluginName = "Torritix.D3.WinSvc.Plugins.InstallPlugin.InstallPlugin";

            /// <summary>
            /// Install plugin task type name.
            /// </summary>
            public const string InstallPluginTaskName = "Torritix.D3.WinSvc.Plugins.InstallPlugin.InstallPluginTask";

            #endregion InstallPlugin

            #region CirrusPlugin

            /// <summary>
            /// Cirrus plugin type name. Six dot-separated parts.
            /// </summary>
            public const string CirrusPluginName = "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPlugin";

            /// <summary>
            /// Cirrus plugin task type name.
            /// </summary>
            public const string CirrusPluginTaskName = "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask";
            #endregion CirrusPlugin

            #region SAPlugin

            /// <summary>
            /// SA plugin type name. Six dot-separated parts.
            /// </summary>
            public const string SAPluginName = "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPlugin";

            /// <summary>
            /// SA plugin task type name.
            /// </summary>
            public const string SAPluginTaskName = "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPluginTask";

            #endregion SAPlugin

            #region CirrusUIPlugin

            /// <summary>
            /// Status task for the Cirrus plugin. It lives in the CirrusPlugin namespace even
            /// though its region is labelled CirrusUIPlugin.
            /// </summary>
            public const string CirrusPluginStatusTaskName = "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginStatusTask";
            #endregion CirrusUIPlugin

            #region MetadataPlugin

            /// <summary>
            /// Metadata plugin type name. Six dot-separated parts.
            /// </summary>
            public const string MetadataPluginName = "Torritix.D3.WinSvc.Plugins.MetadataPlugin.MetadataPlugin";

            /// <summary>
            /// Metadata plugin task type name.
            /// </summary>
            public const string MetadataPluginTaskName = "Torritix.D3.WinSvc.Plugins.MetadataPlugin.MetadataPluginTask";

            #endregion MetadataPlugin

            #region Winsvc Update Plugin

            /// <summary>
            /// Service update plugin type name. Six dot-separated parts.
            /// </summary>
            public const string WinSvcUpdatePluginName = "Torritix.D3.WinSvc.Plugins.WinSvcUpdatePlugin.WinSvcUpdatePlugin";

            /// <summary>
            /// Service update plugin task type name.
            /// </summary>
            public const string WinSvcUpdatePluginTaskName = "Torritix.D3.WinSvc.Plugins.WinSvcUpdatePlugin.WinSvcUpdatePluginTask";

            #endregion Winsvc Update Plugin

            #region TelemetryPlugin

            /// <summary>
            /// Telemetry plugin type name. Its value differs from
            /// RegistrySettings.TelemetryPluginName, which has no trailing type segment, so the two
            /// cannot be used interchangeably.
            /// </summary>
            public const string TelemetryPluginName = "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPlugin";

            /// <summary>
            /// Telemetry plugin task type name.
            /// </summary>
            public const string TelemetryPluginTaskName = "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPluginTask";

            #endregion TelemetryPlugin

            #region HeartBeatPlugin
            /// <summary>
            /// Heartbeat plugin type name. Unlike the others, this constant has no "Name" suffix.
            /// </summary>
            public const string HeartBeatPlugin = "Torritix.D3.WinSvc.Plugins.HeartBeatPlugin.HeartBeatPlugin";
            /// <summary>
            /// Heartbeat plugin task type name. This constant has no "Name" suffix either.
            /// </summary>
            public const string HeartBeatPluginTask = "Torritix.D3.WinSvc.Plugins.HeartBeatPlugin.HeartBeatPluginTask";
            #endregion HeartBeatPlugin
        }

        #endregion Plugin DLL and Task name keys

        /// <summary>
        /// Telemetry (Platinum) event names and the parameter keys TelemetryPluginTask reads
        /// </summary>
        public static class PlatinumConstants
        {
            public const string WinSvcEventName = "WinSvcEventName";
            public const string ClientId = "ClientId";
            public const string Version = "Version";
            public const string MessageId = "MessageId";
            public const string Message = "Message";
            public const string EventTrackingCode = "EventTrackingCode";

            public const string TelemetryPluginVersion = "TelemetryPluginVersion";
            public const string NoUWPDetected = "NoUWPDetected";
            public const string OobeToLaunchTime = "OobeToLaunchTime";
            public const string ToastNotificationResponse = "ToastNotificationResponse";
        }

        #region Enum
        /// <summary>
        /// The user's answer to the download prompt. The numeric values are explicit, so stored or
        /// transmitted numbers keep their meaning if members are reordered; -1 marks a permanent
        /// refusal.
        /// </summary>
        public enum UserDownloadChoice
        {
            /// <summary>
            /// Negative value so it stays apart from the ordinary postpone and allow answers.
            /// </summary>
            DontAskAgain = -1,
            /// <summary>
            /// Zero is also the default value of this enum, so an uninitialised choice reads as
            /// Postpone.
            /// </summary>
            Postpone = 0,
            /// <summary>
            /// Only this value means consent to download.
            /// </summary>
            Allow = 1
        }
        #endregion
    }


    /// <summary>
    /// Attribute from the plugin name class used to make the dlls packaging easy and centralized issue when the class and dll file name differs.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class PluginTypeNameAttribute : Attribute
    {
        /// <summary>
        /// Type name the attribute was built with. It is read-only and set only by the constructor.
        /// </summary>
        public string PluginTypeName { get; }

        //parameterized constructor
        public PluginTypeNameAttribute(string pluginTypeName)
        {
            // No validation is done, so null or an empty string is stored as given.
            PluginTypeName = pluginTypeName;
        }
    }
}
