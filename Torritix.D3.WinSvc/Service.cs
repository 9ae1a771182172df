/*
 * Runs a Windows service whose real start-up happens on a one-shot timer thread, so the SCM start
 * call returns at once. That thread registers a named-pipe start trigger, waits out audit mode and
 * OOBE, resolves dependencies, upgrades or creates the local database, starts the scheduler and
 * runs the self-update, entitlement and guidance plugins in that order, then sends telemetry
 * events that are mostly limited to once per version. Client messages arrive through HSAInterface
 * and are dispatched by OnHsaMessageReceived, which shares state with start-up.
 * EntitlementCheckComplete holds back client-asset replies until start-up ends, and the OOBE
 * fields drive a one-hour notification quiet period and a single launch-time report. Registry
 * flags keyed by version, together with the entitlement and guidance completion settings, decide
 * which events and checks run again on later starts.
 */
using Torritix.D3.Core;
using Torritix.D3.Core.Common;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Rules;
using Torritix.D3.SchedulerBase;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.MetadataManager;
using Torritix.D3.WinSvc.PluginManager;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.ComponentModel;
using Constants = Torritix.D3.Core.Constants;

namespace Torritix.D3.WinSvc
{
    #region Class Service

    /// <summary>
    /// Service class
    /// </summary>
    public class Service : ServiceBase
    {
        #region Class Properties

        /// <summary>
        /// Gets or sets the initialization timer.
        /// </summary>
        /// <value>
        /// The initialization timer.
        /// </value>
        private Timer InitializationTimer { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        private IWin32Logging Logger { get; set; }

        /// <summary>
        /// Gets or sets the object serialization provider.
        /// </summary>
        private IObjectSerializationProvider ObjectSerializationProvider { get; set; }

        /// <summary>
        /// Gets or sets the HSA server communication provider.
        /// </summary>
        private IHsaServerCommunicationProvider HsaServerCommunicationProvider { get; set; }

        /// <summary>
        /// Gets or sets the UWP apps provider.
        /// </summary>
        private IUwpAppsHelper UwpAppsHelper { get; set; }

        /// <summary>
        /// Gets or sets the client data repository.
        /// </summary>
        private IClientDataRepository ClientDataRepository { get; set; }

        /// <summary>
        /// Gets or sets the plugin loader.
        /// </summary>
        private ILoader Loader { get; set; }

        /// <summary>
        /// Gets or sets the registry helper.
        /// </summary>
        private IRegistryHelper RegistryHelper { get; set; }

        /// <summary>
        /// Gets or sets the service tag helper.
        /// </summary>
        private IServiceTagHelper ServiceTagHelper { get; set; }

        /// <summary>
        /// The scheduler
        /// </summary>
        private SchedulerBase.SchedulerBase Scheduler { get; set; }

        /// <summary>
        /// Indication if the service receive stop event from SCM
        /// </summary>
        private bool StopEventReceived { get; set; }

        /// <summary>
        /// Indication as to whether or not the entitlement check is complete
        /// </summary>
        private bool EntitlementCheckComplete { get; set; }

        /// <summary>
        /// Gets or sets the metadata manager.
        /// </summary>
        private MetadataManagerBase MetadataManager { get; set; }

        /// <summary>
        /// Gets or sets the wrapper for NetworkInterface for mocking in tests
        /// </summary>
        private INetworkInterfaceWrapper NetworkInterfaceWrapper { get; set; }

        private readonly object _sync = new object();
        /// <summary>
        /// Each telemetry method below has its own static lock, so two concurrent runs of the same
        /// method in this process cannot both read a zero flag and both send the event before the
        /// flag is saved.
        /// </summary>
        private static readonly object _lockOneTimePing = new object();
        private static readonly object _lockLogServiceVersion = new object();
        private static readonly object _lockLogApplicationVersion = new object();
        private static readonly object _lockLogTelemetryVersion = new object();

        /// <summary>
        /// Set only by OobeRunning when it saw OOBE in progress; the message handler reads it for
        /// the launch-time report and the post-OOBE quiet period, and clears it once that hour has
        /// passed.
        /// </summary>
        private bool _RanOobe;
        /// <summary>
        /// Makes the OOBE-to-launch report go out at most once per process, because it is set
        /// before that event is sent.
        /// </summary>
        private bool _ReportedOobeTimeDelta;
        /// <summary>
        /// Local time at which the OOBE wait loop ended; it keeps its default value unless OOBE was
        /// observed, which is why every use in the handler is guarded by _RanOobe.
        /// </summary>
        private DateTime _TimeExitedOobe;

        #region ServiceSetting

        /// <summary>
        /// Designer container created by InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        #endregion ServiceSetting

        #endregion Class Properties

        #region Class constructors

        #region Service

        /// <summary>
        /// Initializes a new instance of the <see cref="Service"/> class.
        /// </summary>
        public Service()
        {
            // InitializeComponent sets ServiceName to a placeholder, so it must run before the
            // lines below, which replace it with the configured service name.
            InitializeComponent();
            // Hooked before anything else can throw; the handler uses Logger?., so it writes
            // nothing until InitializeService has resolved the logger.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            ServiceName = LocalSettings.WindowsServiceName;
            CanStop = true;
            // Stop requests are accepted, but pause and continue are not offered to the SCM.
            CanPauseAndContinue = false;
        }

        #endregion Service

        #endregion Class constructors

        #region Class Methods

        #region OnStart

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or
        /// when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            // The timer below has a due time of 0 and a period of Timeout.Infinite, so
            // InitializeService runs exactly once on a thread-pool thread while this method
            // returns to the SCM. Storing the timer in InitializationTimer keeps a reference to it
            // until InitializeService disposes it.
            try
            {
                // this timer allows us to initialize service outside of the scm call
                // our service is slow to initialize because it does thing like create a database (will happen sometimes)
                // scm goes by itself and kills the service since we are slow
                InitializationTimer = new Timer(InitializeService, null, 0, Timeout.Infinite);
                base.OnStart(args);
                EventLogHelper.WriteEvent("OnStart: SCM call Start command");
            }
            catch (Exception err)
            {
                // A failure here is only written to the event log; the exception does not leave
                // OnStart.
                using (var WinEventViewerLog = new EventViewerLog())
                {
                    WinEventViewerLog.EventLogData = err.ToString();
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + WinEventViewerLog.EventLogData);
                }
            }
        }

        #endregion OnStart

        #region OnStop

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the
        /// service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// THIS FUNCTION WILL ONLY BE HIT IF THE SERVICE IS STARTED AS A CONSOLE APP.
        /// Services started in the normal way WILL NEVER hit here when calling the
        /// sc control call this is happening here
        /// https://github.com/topshelfsolutions/Topshelf/blob/master/src/Topshelf/Hosts/ServiceHost.cs#L246
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // Logger is still null if stop arrives before dependencies are resolved, so
                // nothing is logged in that case.
                Logger?.Info(new LogMessage { Message = "Service stopped", MethodBase = MethodBase.GetCurrentMethod() });
                // The audit-mode and OOBE wait loops read this flag after each sleep, so a stop
                // during those waits ends them within one poll interval of 60 s or 10 s.
                StopEventReceived = true;
                // Cleared so that client-asset requests arriving afterwards are held again by the
                // handler's polling loop.
                EntitlementCheckComplete = false;

                // let's free these resources
                InitializationTimer?.Dispose();
                // Errors from either cleanup step are swallowed so that base.OnStop below still
                // runs.
                Scheduler?.OnShutdown();
            }
            catch
            {
                // Ignore
            }

            base.OnStop();
        }

        #endregion OnStop

        #region Override / OnShutdown

        /// <summary>
        /// When implemented in a derived class, executes when the Service Control Manager (SCM)
        /// passes a shutdown command. Specifies actions to take just before system shutdown.
        /// </summary>
        protected override void OnShutdown()
        {
            // Same cleanup as OnStop, but StopEventReceived is not set here, so a wait loop in
            // progress keeps polling.
            try
            {
                // let's free these resources
                InitializationTimer?.Dispose();
                Scheduler?.OnShutdown();
            }
            catch
            {
                // Ignore
            }

            base.OnShutdown();
        }

        #endregion Override / OnShutdown

        #region Debugging Support

        /// <summary>
        /// Called on debug
        /// </summary>
        public void OnDebug()
        {
            // Passes null args, which OnStart only forwards to base.OnStart; initialization still
            // happens on the timer thread, so this call returns before start-up finishes.
            OnStart(null);
        }

        #endregion Debugging Support

        #region Initialization

        /// <summary>
        /// Timer callback that performs all start-up work in a fixed order: trigger registration,
        /// audit wait, OOBE wait, dependency resolution, database work, logger init, metadata,
        /// client id, scheduler, network monitor, client channel, plugins and then telemetry. The
        /// state argument is the null passed to the timer and is not used. Failures in the main
        /// block are logged and rethrown, and its finally block always releases waiting
        /// client-asset requests and disposes the timer.
        /// </summary>
        private void InitializeService(object state)
        {
            // This is a constant false, so the build type logged below is always RELEASE.
            const bool DEBUG_ONLY = false;
            // Runs before the waits and outside any try block, because the method catches and logs
            // its own errors and start-up carries on after a failed registration.
            SetServiceTriggerStartOnNamedPipe(LocalSettings.WindowsServiceName);

            try
            {
                //blocking - if audit mode is not complete, wait until it is to continue.  This is to avoid scheduling
                //issues with updates via modern device management (MDM).
                AuditModeMonitor().Wait();
            }
            catch (Exception err)
            {
                using (var WinEventViewerLog = new EventViewerLog())
                {
                    WinEventViewerLog.EventLogData = err.ToString();
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + WinEventViewerLog.EventLogData);
                }
                // The exception is rethrown out of the timer callback, so the remaining start-up
                // steps do not run.
                throw;
            }

            try
            {
                //blocking - if OOBE is in progress, wait until it is to continue.
                OobeRunning().Wait();
            }
            catch (Exception err)
            {
                using (var WinEventViewerLog = new EventViewerLog())
                {
                    WinEventViewerLog.EventLogData = err.ToString();
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + WinEventViewerLog.EventLogData);
                }
                // Same handling as the audit step: the error goes only to the event log because
                // Logger is not resolved yet, and it is then rethrown.
                throw;
            }

            try
            {
                // Everything below depends on the container built here. RegistryHelper in
                // particular must be resolved before UpgradeDatabaseToV2 runs, because that method
                // writes registry settings through it.
                DependencyInjector.Initialize();

                Logger = DependencyInjector.GetDependency<IWin32Logging>();
                UwpAppsHelper = DependencyInjector.GetDependency<IUwpAppsHelper>();
                ClientDataRepository = DependencyInjector.GetDependency<IClientDataRepository>();
                Loader = DependencyInjector.GetDependency<ILoader>();
                RegistryHelper = DependencyInjector.GetDependency<IRegistryHelper>();
                ServiceTagHelper = DependencyInjector.GetDependency<IServiceTagHelper>();
                MetadataManager = DependencyInjector.GetDependency<MetadataManagerBase>();
                NetworkInterfaceWrapper = DependencyInjector.GetDependency<INetworkInterfaceWrapper>();

                var platinumEventSender = DependencyInjector.GetDependency<IPlatinumEventSender>();

                FileUtils.CreateTranslatedTextFile();
                // The upgrade result is only kept here and logged after Logger.Init, because
                // Logger cannot be used yet.
                var isUpgradeComplete = UpgradeDatabaseToV2();

                if (null != ClientDataRepository)
                {
                    // create database if the database doesn't exist
                    if (!ClientDataRepository.DatabaseExists())
                    {
                        ClientDataRepository.CreateDatabaseIfNotExist();
                    }

                    // DatabaseExists is checked again after the create call, so if creation did
                    // not produce a database, no tables are built and no row is seeded.
                    if (ClientDataRepository.DatabaseExists() && !ClientDataRepository.IsDatabaseInitialized())
                    {
                        // Tables are built and a single Application row is seeded only when the
                        // database is not yet initialized, so later starts leave existing data
                        // alone.
                        ClientDataRepository.InitializeDatabaseTables();
                        var newApplication = new Application
                        {
                            Name = "Torritix Digital Delivery",
                            Version = "1.0.0.0",
                            InstallDate = DateTime.Now,
                            UILauncherCount = 0,
                            ClientConfiguration = new ClientConfiguration()
                            {
                                FirstRunDate = DateTime.UtcNow,
                                IsDeviceRegistered = false,
                                SharedSecret = string.Empty,
                                CreateDate = DateTime.UtcNow,
                                DataCenterId = 1

                            }
                        };

                        // save the record
                        ClientDataRepository.Insert(newApplication);

                        // cleaning up old settings.
                        CleanUpSetting();
                    }
                }

                // We need to check here to see if this is an upgrade and send the message to sync if need be
                var newAssemblyVersion = string.Empty;
                // This runs only when the process is a real service and not interactive.
                // newAssemblyVersion is filled only inside this block, and that is the value
                // LogServiceVersion receives later.
                if (!Environment.UserInteractive)
                {
                    // Last throws when the Application table is empty, so this relies on the
                    // seeded row or an earlier run; with several rows, the one with the highest Id
                    // is used.
                    var application = ClientDataRepository.Select<Application>().OrderBy(x => x.Id).Last();
                    newAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    if (application.Version != newAssemblyVersion)
                    {
                        application.Version = newAssemblyVersion;
                        EntityUpdateHelper.UpdateApplicationEntity(ClientDataRepository, application);
                        // UpdateMessageStatus is async void, so start-up continues without waiting
                        // for the message update to finish.
                        UpdateMessageStatus(newAssemblyVersion);
                    }
                }

                // Logging through Logger is usable from here on; earlier steps wrote to the event
                // log instead.
                Logger.Init();

                if (isUpgradeComplete)
                {
                    Logger.Info(new LogMessage { Message = "Upgraded Database to V2", MethodBase = MethodBase.GetCurrentMethod() });
                }

                var buildType = DEBUG_ONLY ? "DEBUG" : "RELEASE";
                Logger.Info(new LogMessage
                {
                    Message =
                        $"Service started; Version: {Assembly.GetExecutingAssembly().GetName().Version}; BuildType: {buildType}",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                Logger?.Info(new LogMessage { Message = "Gather Metadata", MethodBase = MethodBase.GetCurrentMethod() });
                var metadataRecords = MetadataManager.GatherMetadata();

                Logger?.Info(new LogMessage { Message = "Save Metadata", MethodBase = MethodBase.GetCurrentMethod() });
                // GatherMetadata returned a task, and reading Result here blocks this thread until
                // gathering finishes, rethrowing any failure wrapped in an AggregateException.
                MetadataManager.SaveMetadata(metadataRecords.Result);

                // The blocking Wait calls here and below hold only the timer thread, because the
                // SCM start call has already returned.
                ClientIdHelper.GenerateClientIdIfNull(ClientDataRepository, Logger).Wait();

                Logger?.Info(new LogMessage { Message = "Initialize Scheduler", MethodBase = MethodBase.GetCurrentMethod() });

                Scheduler = DependencyInjector.GetDependency<SchedulerBase.SchedulerBase>();
                // The scheduler start is waited on to completion before any plugin below runs.
                Scheduler.Start(true).Wait();

                // The network monitor is attached when either the entitlement or the guidance
                // setting reads 0, so a later change in network availability can retry whichever
                // check has not been recorded as done.
                if (RegistryHelper.GetSetting(RegistrySettings.EntitlementCheckComplete, 0) == 0 || RegistryHelper.GetSetting(RegistrySettings.SWAGuidanceCheckComplete, 0) == 0)
                {
                      Logger?.Info(new LogMessage { Message = "Initialize Network Availability Monitor", MethodBase = MethodBase.GetCurrentMethod() });
                      NetworkInterfaceWrapper.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                }

                Logger?.Info(new LogMessage { Message = "Initialize HSAInterface", MethodBase = MethodBase.GetCurrentMethod() });
                // The handler is attached right after the channel starts, so client messages can
                // be handled while the plugins below still run; EntitlementCheckComplete is how
                // the handler waits for them where that matters.
                HSAInterface.StartInterface();
                HSAInterface.HsaMessage += OnHsaMessageReceived;

                #region Auto update
                Logger?.Info(new LogMessage { Message = "Start SelfUpdate", MethodBase = MethodBase.GetCurrentMethod() });
                // The plugin runs when no task row exists, because a null LastRunTime compares
                // unequal to DateTime.MinValue, or when the row has run before. It is skipped only
                // when an existing row's LastRunTime is still DateTime.MinValue.
                var templateWinSvcPluginTask = ClientDataRepository?.Select<PluginTask>().FirstOrDefault(t => t.Name == "Torritix.D3.WinSvc.Plugins.WinSvcUpdatePlugin.WinSvcUpdatePluginTask");
                if (templateWinSvcPluginTask?.LastRunTime != DateTime.MinValue)
                {
                    // SyncExecute runs the plugin on this thread, so the entitlement section
                    // starts only after self-update returns.
                    Loader.SyncExecute(
                        "Torritix.D3.WinSvc.Plugins.WinSvcUpdatePlugin.WinSvcUpdatePlugin",
                        "Torritix.D3.WinSvc.Plugins.WinSvcUpdatePlugin.WinSvcUpdatePluginTask");
                }

                Logger?.Info(new LogMessage { Message = "Exit SelfUpdate", MethodBase = MethodBase.GetCurrentMethod() });
                #endregion Auto update

                #region Entitlements
                Logger?.Info(new LogMessage { Message = "Execute CirrusPluginTask", MethodBase = MethodBase.GetCurrentMethod() });
                // Same rule as self-update: an existing task row whose LastRunTime is
                // DateTime.MinValue skips the entitlement run at start-up.
                var templateCirrusPluginTask = ClientDataRepository?.Select<PluginTask>().FirstOrDefault(t => t.Name == "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask");
                if (templateCirrusPluginTask?.LastRunTime != DateTime.MinValue)
                {
                    Loader.SyncExecute(
                        "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPlugin",
                        "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask");
                }
                Logger?.Info(new LogMessage { Message = "Exit CirrusPluginTask", MethodBase = MethodBase.GetCurrentMethod() });
                #endregion Entitlements

                #region SWA
                Logger?.Info(new LogMessage { Message = "Execute SAPluginTask", MethodBase = MethodBase.GetCurrentMethod() });
                // Same rule again for the guidance plugin, which runs only after the entitlement
                // plugin has returned.
                var templateSAPluginTask = ClientDataRepository?.Select<PluginTask>().FirstOrDefault(t => t.Name == "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPluginTask");
                if (templateSAPluginTask?.LastRunTime != DateTime.MinValue)
                {
                    Loader.SyncExecute(
                        "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPlugin",
                        "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPluginTask");
                }
                Logger?.Info(new LogMessage { Message = "Exit SAPluginTask", MethodBase = MethodBase.GetCurrentMethod() });
                #endregion SWA

                // Set after all three plugins, so client-asset requests waiting in
                // OnHsaMessageReceived are answered with entitlement results already stored; the
                // finally block sets it again for the failure path.
                EntitlementCheckComplete = true;
                // OneTimePing, LogNoUWPDetectedEvent and LogTelemetryVersion catch their own
                // errors. Exceptions from LogApplicationVersion or LogServiceVersion reach the
                // catch below and are rethrown.
                OneTimePing();

                LogNoUWPDetectedEvent();
                LogApplicationVersion();
                LogServiceVersion(newAssemblyVersion);
                LogTelemetryVersion();
            }
            catch (Exception err)
            {
                using (var WinEventViewerLog = new EventViewerLog())
                {
                    WinEventViewerLog.EventLogData = err.ToString();
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + WinEventViewerLog.EventLogData);
                }

                // Logger is null if the failure came before dependencies were resolved, and then
                // only the event log entry is written.
                if (null != Logger)
                {
                    Logger.Error(new LogMessage
                    {
                        CmpName = LocalSettings.InitializationError,
                        ErrCode = "INIT-100",
                        ErrId = Guid.NewGuid().ToString(),
                        ExceptionList =
                            err.GetInnerExceptionMessages().ToList(),
                        Message = err.Message,
                        MethodBase = MethodBase.GetCurrentMethod()
                    });
                }

                // Rethrown out of the timer callback after the finally block has run.
                throw;
            }
            finally
            {
                // let's free these resources
                EntitlementCheckComplete = true;
                // This runs on both success and failure. The flag releases waiting client-asset
                // requests, and disposing the one-shot timer frees it once its single callback is
                // done.
                InitializationTimer?.Dispose();
            }
        }

        /// <summary>
        /// Detects the first start after moving from the V1 database, which means the file named D3
        /// exists and the file named D3V2 does not, both under SqlitePath with the SQLite
        /// extension. In that case only, it deletes the V1 file, records DatabaseUpgrade as 1 and
        /// removes both completion flags, then returns true. Every other combination returns false
        /// and changes nothing.
        /// </summary>
        private bool UpgradeDatabaseToV2()
        {
            var oldDatabaseFile = Constants.File.SqlitePath + "D3" + Constants.File.SqliteFileType;
            var newV2DatabaseFile = Constants.File.SqlitePath + "D3V2" + Constants.File.SqliteFileType;

            if (oldDatabaseFile.isSafeExists() && !newV2DatabaseFile.isSafeExists())
            {
                //Delete v1 database, MSI package will copy the new V2 database
                try
                {
                    // A failed delete is ignored, so the upgrade is still recorded and true is
                    // still returned even if the old file remains.
                    oldDatabaseFile.SafeDeleteFile();
                }
                catch
                {

                }

                ////We need to force cirrus and SA entitlment check as the database has been upgraded
                RegistryHelper.SaveSetting(RegistrySettings.DatabaseUpgrade, 1);

                // Removing both completion flags makes them read as 0, so start-up attaches the
                // network monitor and the network-change handler treats the entitlement and
                // guidance checks as not yet done.
                if (RegistryHelper.SettingExists("EntitlementCheckComplete"))
                {
                    RegistryHelper.DeleteSetting("EntitlementCheckComplete");
                }

                if (RegistryHelper.SettingExists("SWAGuidanceCheckComplete"))
                {
                    RegistryHelper.DeleteSetting("SWAGuidanceCheckComplete");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on each network availability change while attached, and a change to unavailable
        /// does nothing. When the network returns, each check whose flag still reads 0 runs
        /// synchronously inside this handler, the entitlement check first and then guidance, and
        /// each check is decided separately.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, DdaNetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                if (RegistryHelper.GetSetting(RegistrySettings.EntitlementCheckComplete, 0) == 0)
                {
                    Logger?.Debug(new LogMessage { Message = "OnNetworkAvailabilityChanged - Network Available - Forcing Entitlement Check", MethodBase = MethodBase.GetCurrentMethod() });
                    // A value of 0 indicates that the EntitlementCheckComplete setting is not actually in the registry.
                    // We set the value to false with the first entitlement check so here we force an entitlement check
                    // if the init check completed.
                    Loader.SyncExecute(
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPlugin",
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask");
                }

                if (RegistryHelper.GetSetting(RegistrySettings.SWAGuidanceCheckComplete, 0) == 0)
                {
                    Logger?.Debug(new LogMessage { Message = "OnNetworkAvailabilityChanged - Network Available - Forcing Guidance Entitlement Check", MethodBase = MethodBase.GetCurrentMethod() });
                    // A value of 0 indicates that the SWAGuidanceCheckComplete setting is not actually in the registry.
                    // We set the value to false with the first entitlement check so here we force an entitlement check
                    // if the init check completed.
                    Loader.SyncExecute(
                    "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPlugin",
                    "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPluginTask");
                }
            }
        }

        /// <summary>
        /// Registers one start trigger with the SCM: a network-endpoint trigger whose action is to
        /// start the service, built from a subtype GUID and one string data item. The native call
        /// takes a chain of unmanaged buffers, from trigger info to the trigger array, then to the
        /// data item and its string, each filled with StructureToPtr. Any exception is logged to
        /// the event log and swallowed, so start-up does not stop here.
        /// </summary>
        private void SetServiceTriggerStartOnNamedPipe(string serviceName)
        {
            /*
            The D3 service is provider of news for the D3 client.Instead of always running the service, the service is changed to only
            start when triggered (causing it to start) by a trigger.   The trigger for this service being a Named Pipe Avaliable Trigger.
            This change is to allow the service to run a system idles (causing it to go into low power mode) when running the continous service
            is what has been happening resulting in poor system performance.   Until there are suggestions other how the client application detects
            the changes in the client, keep the D3 service running continous pausng while the client is active interloes seems better for the service's well being
            <Triggers name="Named Pipe state " type="Network End Point " isAvailable="true">
            <SubTypes>
            <SubType>8801C71E-EBFC-49DF-B3F8-5A045E963D4F</SubType>
            </SubTypes>
            </Triggers>
            Reference: https://docs.microsoft.com/en-us/windows/win32/services/configuring-a-service-to-start-only-when-needed
            */
            // Get a handle to the service.
            var pSubtype = IntPtr.Zero;
            // All buffer pointers start as IntPtr.Zero so the finally block can free every one
            // even if a later allocation or copy failed, since freeing IntPtr.Zero does nothing.
            var szTriggerName = IntPtr.Zero;
            var pDataItems = IntPtr.Zero;
            var pTriggers = IntPtr.Zero;
            var sTriggerInfo = IntPtr.Zero;
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    string svcTrigger = "8801C71E-EBFC-49DF-B3F8-5A045E963D4F";
                    var ipcGuid = new Guid("1F81D131-3FAC-4537-9E0C-7E7B0C2F4B55");
                    // The subtype GUID gets its own buffer because SERVICE_TRIGGER holds it by
                    // pointer, not by value.
                    pSubtype = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(ipcGuid, pSubtype, false);

                    SERVICE_TRIGGER_SPECIFIC_DATA_ITEM sTriggerData;
                    sTriggerData.dwDataType = ServiceTriggerDataType.SERVICE_TRIGGER_DATA_TYPE_STRING;
                    // Byte count of the UTF-16 string including its terminator: this 36-character
                    // string gives (36 + 1) * 2 = 74 bytes.
                    sTriggerData.cbData = (uint)((svcTrigger.Length + 1) * 2);
                    // StringToHGlobalUni allocates the UTF-16 copy that pData points to, and it is
                    // freed in the finally block.
                    szTriggerName = Marshal.StringToHGlobalUni(svcTrigger);
                    sTriggerData.pData = szTriggerName;
                    pDataItems = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_TRIGGER_SPECIFIC_DATA_ITEM)));
                    // The data item is copied only after pData is set, because StructureToPtr
                    // copies the struct's fields as they are at that moment.
                    Marshal.StructureToPtr(sTriggerData, pDataItems, false);

                    SERVICE_TRIGGER sTrigger;
                    sTrigger.dwTriggerType = ServiceTriggerType.SERVICE_TRIGGER_TYPE_NETWORK_ENDPOINT;
                    sTrigger.dwAction = ServiceTriggerAction.SERVICE_TRIGGER_ACTION_SERVICE_START;
                    sTrigger.pTriggerSubtype = pSubtype;
                    // cDataItems here and cTriggers below must each match the single element
                    // placed in its buffer, or the native side would read past the allocation.
                    sTrigger.cDataItems = 1;
                    sTrigger.pDataItems = pDataItems;

                    pTriggers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_TRIGGER)));
                    Marshal.StructureToPtr(sTrigger, pTriggers, false);

                    SERVICE_TRIGGER_INFO triggerInfo = new SERVICE_TRIGGER_INFO();
                    triggerInfo.cTriggers = 1;
                    triggerInfo.pTriggers = pTriggers;
                    sTriggerInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_TRIGGER_INFO)));
                    Marshal.StructureToPtr(triggerInfo, sTriggerInfo, false);

                    // The raw handle comes from the ServiceController, which stays alive for the
                    // call inside the using block; the info level tells the API to read
                    // sTriggerInfo as trigger information.
                    bool success = ServiceNative.ChangeServiceConfig2(service.ServiceHandle.DangerousGetHandle(), ServiceConfig2InfoLevel.SERVICE_CONFIG_TRIGGER_INFO, sTriggerInfo);
                    // Read immediately after the call, before any other call can replace the error
                    // code, and reported only when the call returned false.
                    int lastError = Marshal.GetLastWin32Error();
                    if (!success)
                    {
                        EventLogHelper.WriteEvent("Service trigger failed with error: " + lastError.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                using (var WinEventViewerLog = new EventViewerLog())
                {
                    WinEventViewerLog.EventLogData = err.ToString();
                    EventLogHelper.WriteEvent("Service trigger failed with error : " + WinEventViewerLog.EventLogData);
                }
            }
            finally
            {
                // Every buffer allocated above is freed exactly once here, on success, on failure
                // and on exception.
                Marshal.FreeHGlobal(szTriggerName);
                Marshal.FreeHGlobal(pSubtype);
                Marshal.FreeHGlobal(pDataItems);
                Marshal.FreeHGlobal(pTriggers);
                Marshal.FreeHGlobal(sTriggerInfo);
            }
        }

        #endregion Initialization

        #region Pre-initialization

        /// <summary>
        /// Polls the audit-mode rule until it no longer matches. Each round sleeps 60 s, writes a
        /// still-waiting entry every 15th round, and stops the service and returns if OnStop has
        /// set StopEventReceived. When the first check already reports no audit mode, it only
        /// writes the entry and leave entries.
        /// </summary>
        private async Task AuditModeMonitor()
        {
            EventLogHelper.WriteEvent("ENTERING : Audit mode check.");
            var auditMode = await IsSystemInAuditMode().ConfigureAwait(false);
            if (auditMode)
            {
                EventLogHelper.WriteEvent(
                    "Image State is not switched to IMAGE_STATE_COMPLETE yet; Waiting until Audit has completed before initializing service.");

                var counter = 0;
                while (auditMode)
                {
                    counter++;
                    Thread.Sleep(60000);

                    // The counter resets to 0 after each reminder, so a reminder is written about
                    // every 15 minutes of waiting.
                    if (counter % 15 == 0)
                    {
                        EventLogHelper.WriteEvent("Image State is still in Audit Mode...");
                        counter = 0;
                    }

                    if (StopEventReceived)
                    {
                        EventLogHelper.WriteEvent(
                            "Stop event received while waiting for system to complete Audit.");
                        // Stop() ends the service, and the return skips the completion entries so
                        // they are not logged after a stop.
                        Stop();
                        return;
                    }

                    auditMode = await IsSystemInAuditMode().ConfigureAwait(false);
                }
            }

            EventLogHelper.WriteEvent(
                "Image State is not in System Audit Mode anymore, continuing with service initialzation.");

            EventLogHelper.WriteEvent("LEAVING : Audit mode check.");
        }

        /// <summary>
        /// Passed is true while the SystemInAuditMode rule matches, meaning the image is still in
        /// audit mode; a new empty PluginContext is used for each check.
        /// </summary>
        private async Task<bool> IsSystemInAuditMode()
        {
            var pluginContext = new PluginContext();
            var systemInAuditMode = new SystemInAuditMode();
            var result = await systemInAuditMode.Execute(pluginContext).ConfigureAwait(false);
            return result.Passed;
        }

        /// <summary>
        /// Polls the OOBE rule every 10 s while it reports in progress, logging a reminder every
        /// 6th round, about once a minute, without resetting the counter. When OOBE was seen, it
        /// sets _RanOobe, records the exit time and then pauses another 60 s before start-up
        /// continues. When OOBE was not running at the first check, neither field changes and there
        /// is no pause.
        /// </summary>
        private async Task OobeRunning()
        {
            EventLogHelper.WriteEvent("ENTERING : Oobe check.");
            var context = new PluginContext();
            var systemOobeInProgress = new SystemOobeInProgress();
           
            var result = await systemOobeInProgress.Execute(context).ConfigureAwait(false);
            if (result.Passed)
            {
                EventLogHelper.WriteEvent(
                    "System OOBE is in progress; Waiting until OOBE has completed before initializing service.");
                _RanOobe = true;
                var counter = 0;

                while (result.Passed)
                {
                    counter++;
                    Thread.Sleep(10000);

                    if (counter % 6 == 0)
                    {
                        EventLogHelper.WriteEvent("System OOBE still in progress...");
                    }

                    if (StopEventReceived)
                    {
                        EventLogHelper.WriteEvent(
                            "Stop event received while waiting for system to complete OOBE.");
                        Stop();
                        return;
                    }

                    // A new rule instance is built for each poll, while the same context object is
                    // reused.
                    result = await new SystemOobeInProgress().Execute(context).ConfigureAwait(false);
                }
                // Local time is recorded here and the handler subtracts it from DateTime.Now, so
                // both sides of every delta use the same clock.
                _TimeExitedOobe = DateTime.Now;
                EventLogHelper.WriteEvent(
                    "System OOBE is no longer in progress.  Waiting 1 minute...");

                Thread.Sleep(60000);
                EventLogHelper.WriteEvent("Continuing with service startup.");
            }

            EventLogHelper.WriteEvent("LEAVING : Oobe check.");
        }

        #endregion Pre-initalization

        #region  Post-initialization


        /// Description: OneTimePing will be invoked only once when service starts up. It will be invoked again when new version becomes available.
        private void OneTimePing()
        {
            try
            {
                lock (_lockOneTimePing)
                {
                    var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    var otpsettingName = RegistrySettings.LoggedOneTimePing + "_" + version;
                    if (RegistryHelper.GetSetting(otpsettingName, 0) == 0)
                    {
                        Logger?.Debug(new LogMessage { Message = "Log OneTimePing", MethodBase = MethodBase.GetCurrentMethod() });
                        EventLogHelper.WriteEvent("ENTERING : OTP check.");

                        var context = new PluginContext { Parameters = new Dictionary<string, object> { { "OTP", true } } };
                        OnSendEventToTelemetry(context);

                        EventLogHelper.WriteEvent("LEAVING : OTP check.");

                        // The flag is saved only after the telemetry call returns, so an exception
                        // leaves it at 0 and the ping is tried again on the next start.
                        RegistryHelper.SaveSetting(otpsettingName, 1);
                    }
                }
            }
            catch (Exception err)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.InitializationError,
                    Message = "Error logging one time ping.",
                    ErrCode = "INIT-102",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = err.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Sends the D3ServiceVersion event once per version string passed in, using the same
        /// pattern of saving the flag after sending. It has no catch, so repository or registry
        /// errors propagate to InitializeService.
        /// </summary>
        private void LogServiceVersion(string version)
        {
            lock (_lockLogServiceVersion)
            {
                var settingName = RegistrySettings.LogServiceVersion + "_" + version;
                if (RegistryHelper.GetSetting(settingName, 0) == 0)
                {
                    Logger?.Info(new LogMessage
                    {
                        Message = "Log ApplicationVersion Platinum event",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    // Last needs at least one ClientConfiguration row; a null DeviceIdentifier
                    // makes the ClientId parameter null.
                    var cId = ClientDataRepository.Select<ClientConfiguration>().OrderBy(x => x.Id).Last().DeviceIdentifier;

                    var context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { PlatinumConstants.WinSvcEventName, "D3ServiceVersion" },
                            { PlatinumConstants.ClientId, cId?.ToString() }
                        }
                    };
                    OnSendEventToTelemetry(context);

                    EventLogHelper.WriteEvent("LEAVING : ApplicationVersion check.");

                    RegistryHelper.SaveSetting(settingName, 1);
                }
            }
        }

        /// <summary>
        /// Names its flag after the version read from the telemetry plugin DLL file, but reports
        /// the version stored on the matching Plugin row. The flag is saved even when no Plugin row
        /// exists, so for the same file version that event is not attempted again. Errors are
        /// logged as INIT-105.
        /// </summary>
        private void LogTelemetryVersion()
        {
            try
            {
                lock (_lockLogTelemetryVersion)
                {
                    // As a service, the DLL is read from the plugin shadow-copy source folder.
                    // Interactive runs use the bare file name, which resolves against the current
                    // directory.
                    var pluginDllPath = Constants.File.PluginsShadowCopySource + "/" + RegistrySettings.TelemetryPluginName + ".dll";
                    if (Environment.UserInteractive)
                    {
                        pluginDllPath = RegistrySettings.TelemetryPluginName + ".dll";
                    }

                    // GetAssemblyName reads the file's identity without loading it into this
                    // domain; a missing file throws and ends up in the catch below.
                    var assemblyName = AssemblyName.GetAssemblyName(pluginDllPath);
                    var version = assemblyName.Version;

                    var settingName = RegistrySettings.LogTelemetryPluginVersion + "_" + version;
                    if (RegistryHelper.GetSetting(settingName, 0) == 0)
                    {
                        Logger?.Info(new LogMessage
                        {
                            Message = "Log TelemetryPluginVersion event",
                            MethodBase = MethodBase.GetCurrentMethod()
                        });

                        var cId = ClientDataRepository.Select<ClientConfiguration>().OrderBy(x => x.Id).Last().DeviceIdentifier;

                        // The Plugin row is matched by its full type name, ignoring case.
                        var telemetryPlugin = ClientDataRepository.Where<Plugin>(t => t.Name.Equals("Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPlugin", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (null != telemetryPlugin)
                        {
                            var context = new PluginContext
                            {
                                Parameters = new Dictionary<string, object>
                                {
                                    { PlatinumConstants.WinSvcEventName, PlatinumConstants.TelemetryPluginVersion },
                                    { PlatinumConstants.ClientId, cId?.ToString() },
                                    { PlatinumConstants.Version, telemetryPlugin.Version }
                                }
                            };
                            OnSendEventToTelemetry(context);
                        }

                        EventLogHelper.WriteEvent("LEAVING : TelemetryPluginVersion check.");

                        RegistryHelper.SaveSetting(settingName, 1);
                    }
                }
            }
            catch (Exception err)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.InitializationError,
                    Message = "Error TelemetryVersion.",
                    ErrCode = "INIT-105",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = err.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Sends the UWPVersion event once per installed version of the UI package. The version is
        /// read inside ImpersonationHelper.RunImpersonated; an empty result sends nothing, and a
        /// flag value of 1 for that version returns early.
        /// </summary>
        private void LogApplicationVersion()
        {
            lock (_lockLogApplicationVersion)
            {
                var version = string.Empty;
                ImpersonationHelper.RunImpersonated(() =>
                {
                    version = UwpAppsHelper.GetAppInstalledVersionAsync(Constants.Uwp.UIPACKAGENAME).Result;
                }, nameof(LogApplicationVersion));

                if (false == string.IsNullOrEmpty(version))
                {
                    var settingName = RegistrySettings.LogApplicationVersion + "_" + version;
                    // The test here is for 1 rather than 0, so any value other than 1, including
                    // an absent setting, lets the event be sent.
                    if (RegistryHelper.GetSetting(settingName, 0) == 1)
                    {
                        return;
                    }

                    EventLogHelper.WriteEvent("ENTERING : ApplicationVersion check.");

                    var cId = ClientDataRepository.Select<ClientConfiguration>().OrderBy(x => x.Id).Last().DeviceIdentifier;

                    Logger?.Info(new LogMessage
                    {
                        Message = "Log ApplicationVersion Platinum event",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    var context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { PlatinumConstants.WinSvcEventName, "UWPVersion" },
                            { PlatinumConstants.ClientId, cId?.ToString() },
                            { PlatinumConstants.Version, version }
                        }
                    };

                    OnSendEventToTelemetry(context);
                    EventLogHelper.WriteEvent("LEAVING : ApplicationVersion check.");

                    RegistryHelper.SaveSetting(settingName, 1);
                }
            }
        }

        /// <summary>
        /// Sends the NoUWPDetected event when the UI package is reported as not installed.
        /// isUWPInstalled starts true, so if the delegate does not assign it, nothing is sent.
        /// There is no per-version flag, so the event goes out on every start while the package is
        /// missing; errors are logged as INIT-103.
        /// </summary>
        private void LogNoUWPDetectedEvent()
        {
            try
            {
                var isUWPInstalled = true;

                ImpersonationHelper.RunImpersonated(() =>
                {
                    var task = UwpAppsHelper.IsAppInstalledAsync(Constants.Uwp.UIPACKAGENAME);
                    // Result blocks inside the delegate until the check finishes, and a failure
                    // inside the check surfaces as an AggregateException.
                    isUWPInstalled = task.Result;
                }, nameof(UwpAppsHelper.IsAppInstalledAsync));

                if (false == isUWPInstalled)
                {
                    EventLogHelper.WriteEvent("ENTERING : NoUWPDetected check.");

                    var cId = ClientDataRepository.Select<ClientConfiguration>().OrderBy(x => x.Id).Last().DeviceIdentifier;

                    Logger?.Info(new LogMessage
                    {
                        Message = "Log NoUWPDetected Platinum event",
                        MethodBase = MethodBase.GetCurrentMethod()
                    });

                    var context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { "UWPEventName", PlatinumConstants.NoUWPDetected },
                            { PlatinumConstants.ClientId, cId?.ToString() }
                        }
                    };

                    OnSendEventToTelemetry(context);
                    EventLogHelper.WriteEvent("LEAVING : NoUWPDetected check.");
                }
            }
            catch (Exception err)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.InitializationError,
                    Message = "Error logging NoUWPDetected Platinum event",
                    ErrCode = "INIT-103",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = err.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        /// <summary>
        /// Every telemetry event goes through here: the telemetry plugin task runs synchronously
        /// with the given context, and callers put the event name and values in its parameters.
        /// </summary>
        private void OnSendEventToTelemetry(PluginContext context = null)
        {
            Loader.SyncExecute(
                "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPlugin",
                "Torritix.D3.WinSvc.Plugins.TelemetryPlugin.TelemetryPluginTask",
                context);
        }

        #endregion  Post-initialization

        #region Hsa Communication

        /// <summary>
        /// Handles messages from the HSA, both general and data related
        /// </summary>
        /// <param name="sender">who raised the event </param>
        /// <param name="e">our interesting message content </param>
        private void OnHsaMessageReceived(object sender, HsaMessageEventArgs e)
        {
            // Providers are resolved again for every message. The handler is attached only after
            // InitializeService has set ClientDataRepository, Loader and RegistryHelper, and it
            // relies on them.
            ObjectSerializationProvider = DependencyInjector.GetDependency<IObjectSerializationProvider>();
            HsaServerCommunicationProvider = DependencyInjector.GetDependency<IHsaServerCommunicationProvider>();

            var message = e.MessageContract.Message;
            // One deserialized message can carry several parts. Each part below is checked on its
            // own and handled in this fixed order, so a message with both IsAlive and notification
            // parts gets both replies.
            var receivedMessage = ObjectSerializationProvider.Deserialize<HsaCommunicationMessage>(message);

            // Manage IsAlive Message
            if (receivedMessage.IsAliveMessage != null)
            {
                // The IsAlive reply goes out before any other work, so the client hears back even
                // while the plugin runs below take time.
                Logger?.Debug(new LogMessage { Message = "IsAlive message received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });
                HSAInterface.SendMessage(new HsaCommunicationMessage { IsAliveMessage = new IsAliveMessage { Message = "IsAlive" } });

                // Report OOBE delta to see how long it takes for the desktop to load after OOBE
                if (!_ReportedOobeTimeDelta && _RanOobe)
                {
                    // The flag is set before sending, so repeated IsAlive messages report at most
                    // once. Example: OOBE ended at 09:00 and the first IsAlive arrives at 09:12,
                    // so the value sent is 12 minutes.
                    _ReportedOobeTimeDelta = true;
                    var timeDelta = DateTime.Now - _TimeExitedOobe;
                    Logger?.Debug(new LogMessage { Message = string.Format("D3 UI loading after OOBE time delta {0} minutes.", timeDelta.TotalMinutes), MethodBase = MethodBase.GetCurrentMethod() });

                    var context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { PlatinumConstants.WinSvcEventName, PlatinumConstants.OobeToLaunchTime },
                            { PlatinumConstants.EventTrackingCode, Guid.NewGuid().ToString() },
                            { PlatinumConstants.OobeToLaunchTime, timeDelta.TotalMinutes.ToString() }
                        }
                    };
                    OnSendEventToTelemetry(context);
                }

                // Every IsAlive message re-runs the entitlement plugin and then the guidance
                // plugin synchronously before the handler moves on.
                Loader.SyncExecute(
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPlugin",
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginTask");

                Loader.SyncExecute(
                    "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPlugin",
                    "Torritix.D3.WinSvc.Plugins.SAPlugin.SAPluginTask");

            }

            // Manage Notification Messages
            if (receivedMessage.NotificationMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "Notification message received ", MethodBase = MethodBase.GetCurrentMethod() });

                // Build number 22000 or higher is the cut-off for applying the post-OOBE quiet
                // period.
                var isWindows22h2Plus = Environment.OSVersion.Version.Build >= 22000;
                var showD3Notifications = true;

                // The quiet period applies only after an OOBE seen by this process. Example: OOBE
                // ended at 10:00; a request at 10:40 gives 40 minutes, which is under the hour, so
                // notifications are not checked and an empty reply is sent. A request at 11:05
                // gives 65 minutes, so notifications are checked and _RanOobe is cleared, which
                // skips this test for the rest of the process.
                if (isWindows22h2Plus && _RanOobe)
                {
                    Logger?.Debug(new LogMessage { Message = "System OOBE Finished. Checking Windows one hour quiet period expiration", MethodBase = MethodBase.GetCurrentMethod() });
                    EventLogHelper.WriteEvent("System OOBE Finished. Checking Windows one hour quiet period expiration.");

                    var time_1_hr = new TimeSpan(0, 60, 0);
                    var timeSinceOobe = DateTime.Now - _TimeExitedOobe;

                    if (timeSinceOobe < time_1_hr)
                    {
                        Logger?.Debug(new LogMessage { Message = string.Format("System OOBE Finished. The Windows one hour quiet period has not expired. Exited OOBE at {0}. Time delta is {1}.", _TimeExitedOobe, timeSinceOobe), MethodBase = MethodBase.GetCurrentMethod() });
                        EventLogHelper.WriteEvent(string.Format("System OOBE Finished. The Windows one hour quiet period has not expired. Exited OOBE at {0}. Time delta is {1}.", _TimeExitedOobe, timeSinceOobe));
                        showD3Notifications = false;
                    }
                    else
                    {
                        Logger?.Debug(new LogMessage { Message = string.Format("System OOBE Finished. Windows quiet period has expired. Time delta was {0}", timeSinceOobe), MethodBase = MethodBase.GetCurrentMethod() });
                        EventLogHelper.WriteEvent(string.Format("System OOBE Finished. Windows quiet period has expired. Time delta was {0}", timeSinceOobe));
                        _RanOobe = false;
                    }
                }

                // The incoming notification part is parsed into the repository before the reply is
                // chosen, so it is stored even during the quiet period.
                HsaServerCommunicationProvider.ParseNotificationMessage(ClientDataRepository, receivedMessage.NotificationMessage);

                HsaCommunicationMessage responseMessage = null;
                if (showD3Notifications)
                {
                    responseMessage = HsaServerCommunicationProvider.CheckForNotifications(ClientDataRepository);
                }
                else
                {
                    Logger?.Debug(new LogMessage { Message = "System OOBE Finished. Windows quiet period has not expired. Skipping check for entitlement notifications.", MethodBase = MethodBase.GetCurrentMethod() });
                    EventLogHelper.WriteEvent("System OOBE Finished. Windows quiet period has not expired. Skipping check for entitlement notifications.");

                    // sending a response back to the client will free it from waiting which will be yield in D3 not showing any notifications
                    responseMessage = new HsaCommunicationMessage { NotificationMessage = new NotificationMessage() { MessageId = Guid.Empty, Title = "", Text = "", Notifications = null, DisplayedOn = null } };
                }

                // When the response is null, nothing is sent back and the registry setting is left
                // untouched.
                if (responseMessage != null)
                {
                    // A null Notifications list counts as 0, which includes the empty quiet-period
                    // reply. With 0 found, the D3HasEntitlementsToShow setting is removed before
                    // the reply goes out.
                    var notificationsFound = responseMessage.NotificationMessage.Notifications == null ? 0 : responseMessage.NotificationMessage.Notifications.Count();
                    EventLogHelper.WriteEvent(string.Format("Found {0} entitlement notifications to send.", notificationsFound));
                    Logger?.Debug(new LogMessage { Message = string.Format("Found {0} entitlement notifications to send.", notificationsFound), MethodBase = MethodBase.GetCurrentMethod() });

                    if (notificationsFound == 0)
                    {
                        Logger.Info(new LogMessage { Message = "Notify NGA D3 has no entitlements to show", MethodBase = MethodBase.GetCurrentMethod() });
                        if (RegistryHelper.SettingExists(RegistrySettings.D3HasEntitlementsToShow))
                        {
                            RegistryHelper.DeleteSetting(RegistrySettings.D3HasEntitlementsToShow);
                        }
                    }

                    HSAInterface.SendMessage(responseMessage);
                }
            }

            // Manage Download Messages
            if (receivedMessage.DownloadMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "DownLoad message received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });
                var downloadMessage = receivedMessage.DownloadMessage;

                if (downloadMessage != null)
                {
                    //default value is check download progress
                    DownloadCommand downloadCommand = DownloadCommand.CheckDownloadProgress;
                    // The command is parsed through its string form, ignoring case, and the
                    // check-progress default stays if parsing fails. Enum.TryParse also accepts
                    // numeric text, so a number with no matching member parses and reaches the
                    // default case, which throws out of the handler.
                    if (Enum.TryParse(downloadMessage.DownloadCommand.ToString(), true, out DownloadCommand tempDownloadCommand))
                    {
                        downloadCommand = tempDownloadCommand;
                    }

                    switch (downloadCommand)
                    {
                        case DownloadCommand.CheckDownloadProgress:
                            HsaServerCommunicationProvider.DownloadProgressCheck(
                                Loader,
                                ClientDataRepository,
                                receivedMessage);
                            break;
                        case DownloadCommand.Download:
                            HsaServerCommunicationProvider.InitiateDownloadProcess(
                                Loader,
                                receivedMessage,
                                ClientDataRepository);
                            break;
                        case DownloadCommand.Pause:
                            HsaServerCommunicationProvider.PauseDownloadProcess(
                                ClientDataRepository,
                                Loader,
                                receivedMessage);
                            break;
                        case DownloadCommand.Cancel:
                            HsaServerCommunicationProvider.CanceDownloadProcess(
                                Loader,
                                receivedMessage);
                            break;
                        case DownloadCommand.Resume:
                            HsaServerCommunicationProvider.ResumeDownloadProcess(
                                Loader,
                                receivedMessage);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // Manage Install Messages
            if (receivedMessage.InstallMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "Install message received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });
                var installMessage = receivedMessage.InstallMessage;

                if (installMessage != null)
                {
                    //default value is check install progress
                    InstallCommand installCommand = InstallCommand.CheckInstallProgress;
                    // Same parsing rule as downloads: a failed parse keeps CheckInstallProgress,
                    // and an unmatched numeric value reaches the throwing default case.
                    if (Enum.TryParse(installMessage.InstallCommand.ToString(), true, out InstallCommand tempInstallCommand))
                    {
                        installCommand = tempInstallCommand;
                    }

                    switch (installCommand)
                    {
                        // Error is handled the same way as a progress check for the install
                        // message's Id.
                        case InstallCommand.Error:
                        case InstallCommand.CheckInstallProgress:
                            HsaServerCommunicationProvider.InstallProgressCheck(
                                ClientDataRepository,
                                installMessage.Id);
                            break;
                        case InstallCommand.Install:
                            HsaServerCommunicationProvider.InitiateInstallProcess(
                                ClientDataRepository, Loader, receivedMessage); ;
                            break;
                        case InstallCommand.InstallAgain:
                            HsaServerCommunicationProvider.InitiateInstallAgainProcess(
                                ClientDataRepository, Loader, receivedMessage);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                }
            }

            if (receivedMessage.TemplateMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = $"TemplateMessage message with Id : {receivedMessage.TemplateMessage.MessageId}  received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });

                // process the content of the TemplateMessage and send back the response
                if (receivedMessage.TemplateMessage != null)
                {
                    // Only the template part is passed on; sending any reply is up to the
                    // provider.
                    HsaServerCommunicationProvider.InitiateTemplateMessageProcess(
                        ClientDataRepository, receivedMessage.TemplateMessage);
                }
            }

            if (receivedMessage.GuidanceMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = $"GuidanceMessage message with Id : {receivedMessage.GuidanceMessage.MessageId}  received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });

                // process the content of the GuidanceMessage and send back the response
                if (receivedMessage.GuidanceMessage != null)
                {
                    HsaServerCommunicationProvider.InitiateGuidanceMessageProcess(
                        receivedMessage.GuidanceMessage);
                }
            }

            if (receivedMessage.OpenGuidanceTargetApplicationMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = $"OpenGuidanceTargetApplication message with Id : {receivedMessage.OpenGuidanceTargetApplicationMessage.MessageId}  received - sending response back to client", MethodBase = MethodBase.GetCurrentMethod() });

                // process the content of the GuidanceMessage and send back the response
                if (receivedMessage.OpenGuidanceTargetApplicationMessage != null)
                {
                    HsaServerCommunicationProvider.InitiateOpenGuidanceTargetApplicationMessageProcess(
                        receivedMessage.OpenGuidanceTargetApplicationMessage);
                }
            }

            // Manage Default View Message
            if (receivedMessage.DefaultViewMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "DefaultViewMessage message received - sending plugin list back to client", MethodBase = MethodBase.GetCurrentMethod() });
                var defaultViewMessage = receivedMessage.DefaultViewMessage;

                if (defaultViewMessage != null)
                {
                    // The repository is passed along with the message, so the provider can look up
                    // the data it sends back.
                    HsaServerCommunicationProvider.InitiateDefaultViewMessage(ClientDataRepository, defaultViewMessage);
                }
            }

            // Manage Client Assets
            if (receivedMessage.TemplateClientAssetsMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "Client assets message received - sending plugin list back to client", MethodBase = MethodBase.GetCurrentMethod() });
                var templateClientAssetsMessage = receivedMessage.TemplateClientAssetsMessage;

                // Holds this handler in a 5-second polling loop until EntitlementCheckComplete is
                // true. InitializeService sets it after the plugins run or in its finally block,
                // so the assets are prepared from data written after the entitlement check.
                if (templateClientAssetsMessage != null)
                {
                    // wait for the entitlement check to complete before sending ClientAssets.
                    while (!EntitlementCheckComplete)
                    {
                        //5 seconds
                        Task.Delay(5000).Wait();
                    }

                    HsaServerCommunicationProvider.PrepareClientAssetsMessage(ClientDataRepository, templateClientAssetsMessage);
                }
            }

            // Manage Update Client Application Message
            if (receivedMessage.UpdateClientAppMessage != null)
            {
                Logger?.Debug(new LogMessage { Message = "Update client application message received", MethodBase = MethodBase.GetCurrentMethod() });
                var updateClientAppMessage = receivedMessage.UpdateClientAppMessage;

                if (updateClientAppMessage != null)
                {
                    // The client app record is updated in the repository from the message
                    // contents.
                    HsaServerCommunicationProvider.UpdateClientAppRecord(ClientDataRepository, updateClientAppMessage);
                }
            }

            // Manage reset
            if (receivedMessage.ResetMessage != null)
            {
                // The order matters: the status task runs first, then both force flags are saved,
                // and only then is the app data reset, so the next scheduled entitlement and
                // guidance checks run in full.
                Logger?.Debug(new LogMessage { Message = "Reset message received", MethodBase = MethodBase.GetCurrentMethod() });

                // update the Cirrus plugin last execution time so that cirrus runs immediately and sends back the cirrus count
                Loader.SyncExecute(
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPlugin",
                    "Torritix.D3.WinSvc.Plugins.CirrusPlugin.CirrusPluginStatusTask");

                // make sure that an entitlement check is forced on next scheduled entitlement check
                RegistryHelper.SaveSetting(RegistrySettings.ForceEntitlementCheck, 1);
                RegistryHelper.SaveSetting(RegistrySettings.SWAForceEntitlementCheck, 1);

                // delete all the good stuff
                HsaServerCommunicationProvider.ResetApp(ClientDataRepository);
            }

            //Manage Platinum Message
            if (receivedMessage.PlatinumMessage != null)
            {
                // Last needs a ClientConfiguration row; a null DeviceIdentifier gives a null
                // ClientId parameter.
                var cId = ClientDataRepository.Select<ClientConfiguration>().OrderBy(x => x.Id).Last().DeviceIdentifier;
                PluginContext context = new PluginContext();

                // Toast responses send the message text under the Message key, and every other
                // event sends the same field under the MessageId key.
                if (receivedMessage.PlatinumMessage.EventName == PlatinumConstants.ToastNotificationResponse)
                {
                    context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { "UWPEventName", receivedMessage.PlatinumMessage.EventName },
                            { PlatinumConstants.ClientId, cId?.ToString() },
                            { PlatinumConstants.Message, receivedMessage.PlatinumMessage.Message }
                        }
                    };
                }
                else
                {
                    context = new PluginContext
                    {
                        Parameters = new Dictionary<string, object>
                        {
                            { "UWPEventName", receivedMessage.PlatinumMessage.EventName },
                            { PlatinumConstants.ClientId, cId?.ToString() },
                            { PlatinumConstants.MessageId, receivedMessage.PlatinumMessage.Message }
                        }
                    };
                }

                OnSendEventToTelemetry(context);
            }

            if (receivedMessage.LoginUserDetails != null)
            {
                if (receivedMessage.LoginUserDetails != null)
                {
                    HsaServerCommunicationProvider.RetrieveLoginUserDetail();
                }
            }
            // The null-conditional compared with true treats a missing part and a false flag
            // alike, so only an explicit true stops the service.
            if (receivedMessage.StopServiceMessage?.IsStopService == true)
            {
                HsaServerCommunicationProvider.StopService();
            }
        }
        #endregion Hsa Communication

        /// <summary>
        /// When implemented in a derived class, executes when the Service Control
        /// Manager (SCM) continues a service that is paused see <see cref="ServiceState.SERVICE_CONTINUE_PENDING"/> in native code.
        /// For more info, see Pausing and Continuing a Service https://msdn.microsoft.com/en-us/library/windows/desktop/ee126123(v=vs.85).aspx
        /// </summary>
        protected override void OnContinue()
        {
            // Restarts the scheduler as a service before the base class completes the continue.
            Scheduler.OnStart(isService: true);
            base.OnContinue();
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs only a fixed message and error code, without the exception carried in e;
            // nothing is logged when the failure happens before Logger is resolved.
            Logger?.Error(new LogMessage
            {
                CmpName = LocalSettings.InitializationError,
                Message = "Service erred.",
                ErrCode = "INIT-101",
                ErrId = Guid.NewGuid().ToString(),
                MethodBase = MethodBase.GetCurrentMethod()
            });
        }

        #region Static Utility Methods

        /// <summary>
        ///
        /// Enables you to run an instance of the service in debug mode from an executable (.exe) file
        ///
        ///   1) Run command prompt as ADMIN
        ///   2) Locate the .exe file that is calling the DebugStartupAndStop method
        ///   3) launch the .exe file, type .exe file name = (i.e) : the.exe (enter)
        ///
        ///   NOTE :
        ///
        ///        Please ensure you are NOT starting service from the service manager, when debug
        ///        is active and the breakpoints are hit in the service code.
        ///
        /// </summary>
        /// <param name="args">string array of Arguments</param>
        internal void DebugStartupAndStop(string[] args)
        {
            // Uses the same start path as the SCM, so initialization still runs on the timer
            // thread. It then blocks until a line is entered on the console and runs the stop
            // path.
            OnStart(args);
            System.Console.WriteLine("Press any key to stop the service");
            System.Console.ReadLine();
            OnStop();
        }

        #endregion Static Utility Methods

        #region Static Automation Methods

        #region Service Create, Version Updated

         /// <summary>
         /// Marks the server message tied to a new version as VersionUpdated. It finds NeonField
         /// rows whose Name is the version attribute key and whose Value equals newVersion, takes
         /// the one with the highest NeonRefId and loads the Message with that Id. Example:
         /// matching fields pointing to messages 7 and 12 select message 12. No matching field or
         /// message means no change, and a null or empty version returns at once.
         /// </summary>
         private async void UpdateMessageStatus(string newVersion)
        {
            if (string.IsNullOrEmpty(newVersion))
                return;

            var nfEnumerable = await ClientDataRepository.WhereAsync<NeonField>(nf =>
                            nf.Value == newVersion &&
                            nf.Name == MessageSync.UpdateD3ApplicationVersionAttributeKey).ConfigureAwait(false);

            var versionField = nfEnumerable?.OrderByDescending(nf => nf.NeonRefId).FirstOrDefault();
            if (versionField is null) return;

            var message = (await ClientDataRepository.WhereAsync<Message>(m =>
                m.Id == versionField.NeonRefId).ConfigureAwait(false)).FirstOrDefault();

            if (message is not null)
            {
                message.MessageStatus = ServerMessageStatus.VersionUpdated;
                await EntityUpdateHelper.UpdateMessageEntityAsync(ClientDataRepository, message).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// checks registry for the default sub key defined
        /// </summary>
        public void EnsureDefaultSubKeyExists()
        {
            // Makes sure the service's key under HKLM\SYSTEM\CurrentControlSet\Services exists. It
            // returns as soon as a read-only open finds the key, and otherwise creates it. Writing
            // under HKLM needs administrator rights, and any failure is logged twice, first with a
            // fixed message and then with the exception's own message.
            try
            {
                // Open the value before writing it
                var defaultSubKeyPath = "SYSTEM\\CurrentControlSet\\Services\\" + LocalSettings.WindowsServiceName;

                var regKeyLocalMachine = Microsoft.Win32.Registry.LocalMachine;
                using (var regSubKeyBeforeWriting =
                    regKeyLocalMachine.OpenSubKey(defaultSubKeyPath))
                {
                    if (regSubKeyBeforeWriting != null)
                    {
                        // already exist
                        return;
                    }
                }

                // Creating the subkey, it does not exist
                using (var anotherRegSubKeyBeforeWritingCheck =
                    regKeyLocalMachine.OpenSubKey(defaultSubKeyPath, true))
                {
                    // The writable open repeats the existence check, so CreateSubKey runs only
                    // when that open also returns null.
                    if (anotherRegSubKeyBeforeWritingCheck == null)
                    {
                        regKeyLocalMachine.CreateSubKey(defaultSubKeyPath);
                    }
                }

            }
            catch (Exception error)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.InitializationError,
                    ErrCode = "INIT-100",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = error.GetInnerExceptionMessages().ToList(),
                    Message = "Couldn't figure out if upgrade is required. Maintaining current version",
                    MethodBase = MethodBase.GetCurrentMethod()
                });

                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.InitializationError,
                    ErrCode = "INIT-100",
                    ErrId = Guid.NewGuid().ToString(),
                    ExceptionList = error.GetInnerExceptionMessages().ToList(),
                    Message = error.Message,
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }
        }

        public void CleanUpSetting()
        {

        }

        #endregion Service Create, Version Updated

        #region Diagnostic
        #endregion Diagnostic

        #region Event Count
        #endregion Event Count

        #endregion Static Automation Methods

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here, and the base class releases its own
            // resources afterwards.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion Class methods
    }



    #endregion Class Service
}
