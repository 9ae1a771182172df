/*
 * Composes the service's dependency-injection container and hands out instances from it.
 * Initialize gathers plugin assemblies from the application base directory through
 * SafeDirectoryScan. It adds convention-based exports for the helper interfaces in the
 * IWin32Logging assembly, then builds the container and registers extra values in it.
 * GetDependency builds the container on first use and resolves a type from it, and CleanUp
 * disposes it. Composition failures inside Initialize are written to the Windows event log and
 * rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Registration;
using Torritix.D3.Core;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.Controller
{
    using Torritix.D3.Core.DcfSecurityLib.Interfaces;
    using Torritix.D3.Core.ServerValidation;

    /// <summary>
    /// Helper for dependency injection
    /// </summary>
    public static class DependencyInjector
    {
        /// <summary>
        /// Process-wide container shared by every GetDependency caller; it stays null until
        /// Initialize reaches the container constructor.
        /// </summary>
        private static CompositionContainer CompositionContainer { get; set; }

        /// <summary>
        /// Initialize the MEF Dependancy Injector
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // Collects two sources: the plugin assemblies found on disk and the
                // convention-based catalog of helper types added below.
                var catalog = new AggregateCatalog();
                                
                /* 
                 * Load all assemblies in the install directory that match Torritix.D3*.dll into the current MEF Container. 
                 * This will aids in adding extensions in the future. 
                 * As long as other items use the import/export attributes, the new exension will work w/o a recompile of the base code.
                 */
                SafeDirectoryScan(catalog, "Torritix.D3*.dll");
                
                // The conventions below apply only to a catalog built with this builder, which is
                // the IWin32Logging assembly catalog further down. Assemblies found by the
                // directory scan rely on their own Export attributes.
                var builder = new RegistrationBuilder();                
                
                // Shared creation means the container makes one instance and returns that same
                // object from every resolution.
                builder.ForTypesDerivedFrom<IObjectSerializationProvider>()
                    .Export<IObjectSerializationProvider>()
                    .SetCreationPolicy(CreationPolicy.Shared);
                
                builder.ForTypesDerivedFrom<IRegistryHelper>()
                    .Export<IRegistryHelper>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                // NonShared creation gives each resolution of a registry monitor a fresh instance
                // instead of a singleton.
                builder.ForTypesDerivedFrom<IRegistryMonitor>()
                    .Export<IRegistryMonitor>()
                    .SetCreationPolicy(CreationPolicy.NonShared);

                // Each request for a launch helper gets its own instance.
                builder.ForTypesDerivedFrom<ILaunchProcessAsUserHelper>()
                    .Export<ILaunchProcessAsUserHelper>()
                    .SetCreationPolicy(CreationPolicy.NonShared);

                builder.ForTypesDerivedFrom<IWin32Logging>()
                    .Export<IWin32Logging>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                builder.ForTypesDerivedFrom<IServiceTagHelper>()
                    .Export<IServiceTagHelper>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                builder.ForTypesDerivedFrom<IUwpAppsHelper>()
                    .Export<IUwpAppsHelper>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                // A concrete base class is exported by the same convention, so every subclass in
                // the helper assembly is exported under the base type.
                builder.ForTypesDerivedFrom<Torritix.D3.SchedulerBase.SchedulerBase>()
                    .Export<Torritix.D3.SchedulerBase.SchedulerBase>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                builder.ForTypesDerivedFrom<INetworkInterfaceWrapper>()
                    .Export<INetworkInterfaceWrapper>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                builder.ForTypesDerivedFrom<ISslCertVerifier>()
                    .Export<ISslCertVerifier>()
                    .SetCreationPolicy(CreationPolicy.Shared);

                builder.ForTypesDerivedFrom<IServerValidator>()
                   .Export<IServerValidator>()
                   .SetCreationPolicy(CreationPolicy.Shared);

                // Add helper classes to the initial catalog
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(IWin32Logging).Assembly, builder));

                // Passing true makes the container thread-safe, so GetDependency can resolve from
                // several threads once the container exists.
                CompositionContainer = new CompositionContainer(catalog, true);

                // Add ourselves to the list first
                AttributedModelServices.ComposeExportedValue(CompositionContainer, CompositionContainer);
                // Exports the default client database name under the contract name "DbName", so an
                // import with that contract name receives this string.
                AttributedModelServices.ComposeExportedValue(CompositionContainer, "DbName", Constants.File.DefaultClientDatabaseName);
                AttributedModelServices.ComposeParts(CompositionContainer, Assembly.GetExecutingAssembly());
            }
            catch (CompositionException exception)
            {
                // More specific composition errors are caught first but handled the same way: log
                // the full exception text and rethrow.
                var tmpEntry = new EventViewerLog() { EventLogData = exception.ToString() };
                using (tmpEntry)
                {
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + tmpEntry.EventLogData);
                }

                // A bare throw keeps the original stack trace, and the caller, including
                // GetDependency, still sees the failure.
                throw;
            }
            catch (ReflectionTypeLoadException exception)
            {
                var tmpEntry = new EventViewerLog() { EventLogData = exception.ToString() };
                using (tmpEntry)
                {
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + tmpEntry.EventLogData);
                }

                throw;
            }
            catch (Exception exception)
            {
                var tmpEntry = new EventViewerLog() { EventLogData = exception.ToString() };
                using (tmpEntry)
                {
                    EventLogHelper.WriteEvent("Torritix Digital Delivery : " + tmpEntry.EventLogData);
                }

                throw;
            }
        }

        /// <summary>
        /// Scan the installation directory for all DLLs and load matching plugins only
        /// </summary>
        /// <param name="catalog">AggregateCatalog to add plugins to if found validated</param>
        /// <param name="searchPattern">Search pattern to match against</param>
        private static void SafeDirectoryScan(AggregateCatalog catalog, string searchPattern)
        {
            try
            {
                // The scan covers only the top directory, and the matches are collected into a
                // list before any assembly is loaded.
                var listOfFiles = Directory.EnumerateFiles(Constants.File.ApplicationBasePath, searchPattern, SearchOption.TopDirectoryOnly).ToList();

                foreach (var file in listOfFiles)
                {
                    try
                    {
                        // Building the catalog loads the assembly. Enumerating its parts reflects
                        // over its types, which is where load errors usually appear.
                        var ac = new AssemblyCatalog(file);

                        // Keeps only assemblies that contribute at least one part. An assembly
                        // that matches the pattern but declares no exports adds nothing to the
                        // container.
                        if (ac.Parts.ToList().Count > 0)
                        {
                            catalog.Catalogs.Add(ac);
                        }                        
                    }
                    catch (ReflectionTypeLoadException loadEx)
                    {
                        // A file whose types cannot all load is logged by name and then in full,
                        // and the scan moves on to the next file.
                        EventLogHelper.WriteEvent("Torritix Digital Delivery : ReflectionTypeLoadException when loading " + file);

                        var tmpEntry = new EventViewerLog() { EventLogData = loadEx.ToString() };
                        using (tmpEntry)
                        {
                            EventLogHelper.WriteEvent("Torritix Digital Delivery : " + tmpEntry.EventLogData);
                        }
                    }
                    catch (BadImageFormatException notDotNetEx)
                    {
                        // A file that matches the pattern but is not a managed assembly, such as a
                        // native DLL, is logged and skipped.
                        EventLogHelper.WriteEvent("Torritix Digital Delivery : BadImageFormatException when loading " + file);

                        var tmpEntry = new EventViewerLog() { EventLogData = notDotNetEx.ToString() };
                        using (tmpEntry)
                        {
                            EventLogHelper.WriteEvent("Torritix Digital Delivery : " + tmpEntry.EventLogData);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors in enumerating the directory itself are logged and swallowed, so
                // Initialize continues with the helper catalog alone.
                EventLogHelper.WriteEvent("Torritix Digital Delivery : " + exception);
            }
        }

        /// <summary>
        /// Static Method to get the dependancy from MEF
        /// </summary>
        public static T GetDependency<T>()
        {
            // Lazy start: the first request builds the container if Initialize has not been called
            // yet.
            if (CompositionContainer == null)
            {
                Initialize();
            }

            // GetExportedValue throws if no export or more than one export matches T. A Shared
            // part returns the same instance on every call.
            return CompositionContainer.GetExportedValue<T>();
        }

        internal static void CleanUp()
        {
            // Does nothing if the container was never created. Disposing it also disposes the
            // disposable parts it created.
            CompositionContainer?.Dispose();
        }
    }
}
