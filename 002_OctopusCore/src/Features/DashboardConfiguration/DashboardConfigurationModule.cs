/*
 * Registers the dashboard configuration loader and filterer with Autofac as their own concrete
 * types, with a new instance per resolution.
 */
using Autofac;

namespace Octopus.Core.Features.DashboardConfiguration;

public class DashboardConfigurationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LoadDashboardConfiguration>()
            .AsSelf()
            .InstancePerDependency();

        builder.RegisterType<DashboardConfigurationFilterer>()
            .AsSelf()
            .InstancePerDependency();
    }
}
