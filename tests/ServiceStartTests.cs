/*
 * Checks that DependencyInjector.Initialize maps each service interface or base class to its
 * concrete class. A mapping that resolves to another class fails its IsType assertion. The last
 * assertion checks that a shared export hands out the same object on every request.
 */
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Torritix.D3.Scheduler.QuartzNet;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Controller.NGAPluginControl;
using Torritix.D3.WinSvc.MetadataManager;
using Torritix.D3.WinSvc.PluginManager;
using Xunit;

namespace Torritix.D3.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void DependencyInjectorResolvesTheRealClasses()
        {
            // As Service.InitializeService does: the Torritix.D3*.dll scan beside the assemblies
            // plus the RegistrationBuilder conventions for Core.
            DependencyInjector.Initialize();

            Assert.IsType<Win32Logging>(DependencyInjector.GetDependency<IWin32Logging>());
            Assert.IsType<UwpAppsHelper>(DependencyInjector.GetDependency<IUwpAppsHelper>());
            Assert.IsType<ClientDataSQLiteRepository>(DependencyInjector.GetDependency<IClientDataRepository>());
            Assert.IsType<Loader>(DependencyInjector.GetDependency<ILoader>());
            Assert.IsType<RegistryHelper>(DependencyInjector.GetDependency<IRegistryHelper>());
            Assert.IsType<ServiceTagHelper>(DependencyInjector.GetDependency<IServiceTagHelper>());
            Assert.IsType<MetadataManager>(DependencyInjector.GetDependency<MetadataManagerBase>());
            // Only the resolved type's Name is compared, so this test needs no reference to that
            // class.
            Assert.Equal("NetworkInterfaceWrapper", DependencyInjector.GetDependency<INetworkInterfaceWrapper>().GetType().Name);
            Assert.IsType<PlatinumEventSender>(DependencyInjector.GetDependency<IPlatinumEventSender>());
            Assert.IsType<NGAPluginNotification>(DependencyInjector.GetDependency<INGAPluginNotification>());
            Assert.IsType<QuartzNetScheduler>(DependencyInjector.GetDependency<SchedulerBase.SchedulerBase>());

            // Shared convention exports hand out one instance.
            Assert.Same(DependencyInjector.GetDependency<IWin32Logging>(), DependencyInjector.GetDependency<IWin32Logging>());
        }
    }
}
