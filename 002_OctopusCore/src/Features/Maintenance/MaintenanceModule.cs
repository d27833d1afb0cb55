/*
 * Registers the maintenance services with Autofac. The tracker gets one instance per root lifetime
 * scope, so its cached flag is shared across nested scopes. The store is created per lifetime
 * scope.
 */
using Autofac;
using CalvaDor.Extensibility.Extensions;

namespace Octopus.Core.Features.Maintenance;

public class MaintenanceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<MaintenanceModeTracker>()
            .As<IMaintenanceModeTracker>()
            .InstancePerRootLifetimeScope();

        builder.RegisterType<MaintenanceConfigurationStore>()
            .As<IMaintenanceConfigurationStore>()
            .InstancePerLifetimeScope();
    }
}
