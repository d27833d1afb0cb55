/*
 * Registers upgrade-check services with Autofac. The flag accessor is shared per root scope, while
 * the upgrade store and its settings provider are built anew for every resolution.
 */
using Autofac;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;

namespace Octopus.Core.Configuration.UpgradeCheck
{
    public class UpgradeCheckModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<UpgradeCheckConfiguration>()
                .As<IUpgradeCheckConfiguration>()
                .InstancePerRootLifetimeScope();

            // AsSelf lets code depend on the concrete store as well as the interface. Each
            // resolution still gets a new instance.
            builder.RegisterType<UpgradeConfigurationStore>()
                .As<IUpgradeConfigurationStore>()
                .AsSelf()
                .InstancePerDependency();

            builder.RegisterType<UpgradeConfigurationSettingsProvider>()
                .As<IConfigurationSettingsProvider>()
                .InstancePerDependency();
        }
    }
}
